/*
 * Describes one phone-number replacement rule with start, minimum and replacement strings and an
 * external-line flag.
 */
namespace Brimero.Models
{
    public class PhoneReplacingRules
    {
        public string Start { get; set; }
        public string Min { get; set; }
        public string Replace { get; set; }
        public bool ExternalLine { get; set; }

        public PhoneReplacingRules(string start, string min, string replace, bool externalLine)
        {
            Start = start;
            Min = min;
            Replace = replace;
            ExternalLine = externalLine;
        }
        /// <summary>
        /// WebModel uses this constructor for a blank rule, and JSON deserialization in Settings
        /// can use it too.
        /// </summary>
        public PhoneReplacingRules()
        {

        }
    }
}
