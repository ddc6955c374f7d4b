/*
 * Runs a configured SQL query against a MySQL database to look up one value for a call. The
 * query's placeholders are filled from call fields. The constructor opens one connection and one
 * reusable command. Each query method overwrites that command's text and reads the result through
 * DoQuery, so build the object first and call Close last.
 */
using MySql.Data.MySqlClient;
using Brimero.Models.Backend;
using System;

namespace Brimero.Src.ExternalDB
{
    public class MySQL : IExternalBD
    {
        MySqlConnection MySQLConnection;
        MySqlCommand MySqlCommand;
        SQLRecordModel SQLRecordModel;

        public MySQL(SQLRecordModel SQLRecordModel)
        {
            this.SQLRecordModel = SQLRecordModel;
            string str = "Database=" + SQLRecordModel.SQLDataBase + ";DataSource=" + SQLRecordModel.SQLDataSource +
                ";User Id=" + SQLRecordModel.SQLUserName + "; password=" + SQLRecordModel.SQLPassword;
            // Logs the same settings as the connection string, minus the password.
            Output.WriteLine("Database=" + SQLRecordModel.SQLDataBase + ";DataSource=" + SQLRecordModel.SQLDataSource + ";User Id=" + SQLRecordModel.SQLUserName);
            MySQLConnection = new MySqlConnection(str);
            // Opening here means a bad host or login throws from the constructor itself.
            MySQLConnection.Open();
            MySqlCommand = new MySqlCommand();
            MySqlCommand.Connection = MySQLConnection;
        }

        public void CheckConnection()
        {
            MySqlCommand.CommandText = "select 1";
            MySqlCommand.ExecuteScalar();
            Output.WriteLine("MySQL connection successful");
        }

        string IExternalBD.SearchRecordName(NewCallModel newCallModel, ConnectedCallModel connectedCall, string externalLineName)
        {
            // Placeholders are replaced in this order by exact, case-sensitive match. Text values
            // go through EscapeValue and numbers do not. A null text value makes Replace remove
            // its placeholder.
            MySqlCommand.CommandText = SQLRecordModel.SQLQuery
                .Replace("{{CallId}}", newCallModel.CallId.ToString())
                .Replace("{{CalledId}}", EscapeValue(newCallModel.CalledId))
                .Replace("{{CallerId}}", EscapeValue(newCallModel.CallerId))
                .Replace("{{ExternalLineName}}", EscapeValue(externalLineName))
                .Replace("{{StartRingDateTime}}", EscapeValue(connectedCall.startRingString))
                .Replace("{{StartTalkDateTime}}", EscapeValue(connectedCall.startTalkString))
                .Replace("{{EndDateTime}}", EscapeValue(connectedCall.endString))
                .Replace("{{DurationRing}}", connectedCall.durationRing.ToString())
                .Replace("{{DurationTalk}}", connectedCall.durationTalk.ToString());
            Output.WriteLine(MySqlCommand.CommandText);
            return DoQuery();
        }
        public string CheckSQLQuery(string query)
        {
            MySqlCommand.CommandText = query;
            return DoQuery();
        }
        private static string EscapeValue(string value)
        {
            // Doubles backslashes before quotes, since MySQL treats a backslash as an escape
            // inside string literals. Then quotes are doubled, so 12'3 becomes 12''3.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "''");
        }
        private string DoQuery()
        {
            string mp3file = null;
            // The using block closes the reader before the shared command runs again.
            using (MySqlDataReader dataReader = MySqlCommand.ExecuteReader())
            {
                while (dataReader.Read())
                {
                    // Keeps the first column of the last row read. With no rows the result stays
                    // null.
                    mp3file = dataReader[0].ToString();
                }
            }

            return mp3file;
        }

        public void Close()
        {
            MySqlCommand.Dispose();
            MySQLConnection.Dispose();
        }
    }
}
