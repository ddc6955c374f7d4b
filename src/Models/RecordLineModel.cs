/*
 * Pairs a server line name with its external database line name; WebModel leaves the second one
 * null for unmapped lines.
 */
namespace Brimero.Models
{
    public class RecordLineModel
    {
        public string DaldarenLineName { get; set; }
        public string ExternalBDLineName { get; set; }

        public RecordLineModel(string daldarenLineName, string externalBDLineName)
        {
            DaldarenLineName = daldarenLineName;
            ExternalBDLineName = externalBDLineName;
        }
    }
}
