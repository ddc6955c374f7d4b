/*
 * Carries the values for finishing a call record; cost, currency, failure reason and vote have
 * neutral defaults, and USER_ID and ADD_TO_CHAT start with fixed values.
 */
namespace Brimero.Models.Backend
{
    class CallInformationModel
    {
        public string CALL_ID;
        public string USER_ID = "39";
        public ulong USER_PHONE_INNER;
        public int ADD_TO_CHAT=1;
        public long DURATION;
        public double COST = 0;
        public string COST_CURRENCY = null;
        public string STATUS_CODE;
        public string FAILED_REASON = null;
        public string RECORD_URL;
        public int VOTE = 0;
    }
}
