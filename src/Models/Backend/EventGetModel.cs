/*
 * Deserialization target for event bindings; @event escapes the C# keyword so the property maps to
 * the key event.
 */
using System.Collections.Generic;

namespace Brimero.Models.Backend
{
    public class EventGetModel
    {
        public class Result
        {
            public string @event { get; set; }
            public string handler { get; set; }
        }

        public List<Result> result { get; set; }
    }
}
