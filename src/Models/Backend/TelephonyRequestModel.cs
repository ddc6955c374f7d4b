/*
 * Carries a call id, a numeric user id and a phone number for a telephony request.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimero.Models.Backend
{
    class TelephonyRequestModel
    {
        public string CALL_ID;
        public ulong USER_ID;
        public string PHONE_NUMBER;
    }
}
