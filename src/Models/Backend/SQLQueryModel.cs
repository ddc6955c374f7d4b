/*
 * Holds one call row for an SQL query, with identifiers, line name, timestamps and ring and talk
 * durations all kept as strings.
 */
namespace Brimero.Models.Backend
{
    public class SQLQueryModel
    {
        public string CallId { get; set; }
        public string CalledId { get; set; }
        public string CallerId { get; set; }
        public string ExternalLineName { get; set; }
        public string StartRingDateTime { get; set; }
        public string StartTalkDateTime { get; set; }
        public string EndDateTime { get; set; }
        public string DurationRing { get; set; }
        public string DurationTalk { get; set; }
    }
}
