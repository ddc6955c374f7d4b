using System;
using System.Collections.Generic;
using System.IO;

namespace Brimero
{
    /// <summary>
    /// Reads an INI file of [section] headers and key=value lines; text after the comment
    /// delimiter is dropped, and section and key names ignore case.
    /// </summary>
    public class IniParser
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public IniParser(string path, string commentDelimiter)
        {
            string section = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine;
                int comment = line.IndexOf(commentDelimiter, StringComparison.Ordinal);
                if (comment >= 0)
                {
                    line = line.Substring(0, comment);
                }
                line = line.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public string GetValue(string section, string key, string defaultValue)
        {
            string value;
            return values.TryGetValue(section + "\n" + key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// true/false (any case) and 1/0 are read; anything else gives the default.
        /// </summary>
        public bool GetBoolean(string section, string key, bool defaultValue)
        {
            string value = GetValue(section, key, "");
            bool result;
            return bool.TryParse(value, out result) ? result : value == "1" || (value != "0" && defaultValue);
        }
    }
}
