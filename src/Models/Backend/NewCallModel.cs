/*
 * Holds the state of one call from its start: the constructor records identifiers, line data and a
 * local start time, and SetBitrixCallInformation later attaches the registration response and a
 * user id.
 */
using System;

namespace Brimero.Models.Backend
{
    class NewCallModel
    {
        public string CalledId;
        public string CallerId;

        public int LineId;
        public int CallId;
        public ulong LinePhone;
        public string DDI;
        public string DDIName;
        /// <summary>
        /// Holds the whole registration response, not just an id.
        /// </summary>
        public TelephonyExternalCallRegisterResponseModel BitrixCallId;
        public string BitrixUserId;
        public int Type;
        /// <summary>
        /// Neither constructor sets duration.
        /// </summary>
        public int duration;
        public int CO;

        public DateTime start;
        /// <summary>
        /// Leaves every field default, including start.
        /// </summary>
        public NewCallModel() { }
        public NewCallModel(string calledId, string callerId, int callId, int lineId, ulong phone, int type, string DDI, string DDIName, int CO)
        {
            CalledId = calledId;
            CallId = callId;
            LineId = lineId;
            LinePhone = phone;
            CallerId = callerId;
            Type = type;
            this.DDI = DDI;
            this.DDIName = DDIName;
            this.CO = CO;
            this.start = DateTime.Now;
        }
        public void SetBitrixCallInformation(TelephonyExternalCallRegisterResponseModel model, string UserId)
        {
            BitrixCallId = model;
            BitrixUserId = UserId;
        }
    }
}
