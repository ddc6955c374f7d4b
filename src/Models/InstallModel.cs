/*
 * Holds the auth id, its expiry as a 64-bit number and the refresh id.
 */
using System;
using System.Web;

namespace Brimero.Models
{
    public class InstallModel
    {
        public string AUTH_ID { get; set; }
        public Int64 AUTH_EXPIRES { get; set; }
        public string REFRESH_ID { get; set; }
    }
}
