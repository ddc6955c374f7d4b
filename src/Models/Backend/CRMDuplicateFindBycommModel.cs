/*
 * Deserialization target for a duplicate-lookup response, which lists the matching lead, contact
 * and company IDs under result.
 */
using System.Collections.Generic;

namespace Brimero.Models.Backend
{
    public class CRMDuplicateFindBycommModel
    {
        public class Result
        {
            /// <summary>
            /// JsonProperty maps the upper-case keys, and an absent key leaves that list null.
            /// </summary>
            [Newtonsoft.Json.JsonPropertyAttribute("LEAD")]
            public List<int> Lead { get; set; }

            [Newtonsoft.Json.JsonPropertyAttribute("CONTACT")]
            public List<int> Contact { get; set; }

            [Newtonsoft.Json.JsonPropertyAttribute("COMPANY")]
            public List<int> Company { get; set; }
        }

        public Result result { get; set; }
    }
}
