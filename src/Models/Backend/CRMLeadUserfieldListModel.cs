/*
 * Deserialization target for a list of lead user fields, each kept with its ID, entity, field
 * name, type and XML ID as strings.
 */
using System.Collections.Generic;

namespace Brimero.Models.Backend
{
    public class CRMLeadUserfieldListModel
    {
        public class Result
        {
            public string ID { get; set; }
            public string ENTITY_ID { get; set; }
            public string FIELD_NAME { get; set; }
            public string USER_TYPE_ID { get; set; }
            public string XML_ID { get; set; }
        }

        public List<Result> result { get; set; }
    }
}
