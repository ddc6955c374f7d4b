/*
 * Reads a contact's ID and ASSIGNED_BY_ID from the result object of a JSON response.
 */
using Newtonsoft.Json.Linq;

namespace Brimero.Models.Backend
{
    class Bitrix24CRMContactModel
    {
        public int ID;
        public int ASSIGNED_BY_ID;
        public Bitrix24CRMContactModel(string json)
        {
            JObject obj = JObject.Parse(json);
            // An empty or scalar result returns early and leaves both fields 0; a missing result
            // key throws instead.
            if (!obj["result"].HasValues)
                return;

            var result = obj["result"];
            ID = (int)result["ID"];
            ASSIGNED_BY_ID = (int)result["ASSIGNED_BY_ID"];
        }
    }
}
