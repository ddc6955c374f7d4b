/*
 * Reads the result of a call registration response: call id, created-lead value, CRM entity type
 * and entity id, all as strings.
 */
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;

namespace Brimero.Models.Backend
{
    class TelephonyExternalCallRegisterResponseModel
    {
        /// <summary>
        /// Leaves every field null.
        /// </summary>
        public TelephonyExternalCallRegisterResponseModel() {}
        public TelephonyExternalCallRegisterResponseModel(string json)
        {
            JObject obj = JObject.Parse(json);
            // An empty or scalar result leaves the fields null, while a missing result key throws;
            // missing inner keys also give null.
            if (!obj["result"].HasValues)
                return;

            var result = obj["result"];
            CALL_ID = (string)result["CALL_ID"];
            CRM_CREATED_LEAD = (string)result["CRM_CREATED_LEAD"];
            CRM_ENTITY_TYPE = (string)result["CRM_ENTITY_TYPE"];
            CRM_ENTITY_ID = (string)result["CRM_ENTITY_ID"];
        }
        public string CALL_ID;
        public string CRM_CREATED_LEAD;
        public string CRM_ENTITY_TYPE;
        public string CRM_ENTITY_ID;
    }
}
