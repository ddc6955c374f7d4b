/*
 * Holds connection and query settings for call-record storage, built from a key-value dictionary
 * or filled property by property.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimero.Models.Backend
{
    public class SQLRecordModel
    {
        public SQLRecordModel() { }
        public SQLRecordModel(Dictionary<string, string> recordSettingFromDB)
        {
            // A null or empty dictionary leaves SQLType 0 and every string null; otherwise any
            // missing key becomes an empty string.
            if (recordSettingFromDB != null && recordSettingFromDB.Any())
            {
                // Type falls back to 1 when it is absent or empty, and a non-numeric value throws.
                // A dictionary holding only dataSource x gives SQLType 1, SQLDataSource x and
                // empty strings elsewhere.
                SQLType = recordSettingFromDB.ContainsKey("type") && recordSettingFromDB["type"] != "" ? Convert.ToInt16(recordSettingFromDB["type"]) : 1;
                SQLDataSource = recordSettingFromDB.ContainsKey("dataSource") ? recordSettingFromDB["dataSource"] : "";
                SQLDataBase = recordSettingFromDB.ContainsKey("dataBase") ? recordSettingFromDB["dataBase"] : "";
                SQLUserName = recordSettingFromDB.ContainsKey("username") ? recordSettingFromDB["username"] : "";
                SQLPassword = recordSettingFromDB.ContainsKey("password") ? recordSettingFromDB["password"] : "";
                FilePatch = recordSettingFromDB.ContainsKey("filePatch") ? recordSettingFromDB["filePatch"] : "";
                SQLQuery = recordSettingFromDB.ContainsKey("sqlQuery") ? recordSettingFromDB["sqlQuery"] : "";
            }
        }
        public int SQLType { get; set; }
        public string SQLDataSource { get; set; }
        public string SQLDataBase { get; set; }
        public string SQLUserName { get; set; }
        public string SQLPassword { get; set; }
        public string FilePatch { get; set; }
        public string SQLQuery { get; set; }
    }
}
