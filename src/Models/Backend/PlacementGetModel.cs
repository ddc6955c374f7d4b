/*
 * Deserialization target for a list of placements, each with its placement code, handler, title
 * and description as strings.
 */
using System.Collections.Generic;

namespace Brimero.Models.Backend
{
    public class PlacementGetModel
    {
        public class Result
        {
            public string placement { get; set; }
            public string handler { get; set; }
            public string title { get; set; }
            public string description { get; set; }
        }

        public List<Result> result { get; set; }
    }
}
