/*
 * Runs a configured SQL query against a PostgreSQL database to look up one value for a call. The
 * query's placeholders are filled from call fields. The constructor opens one connection and one
 * reusable command. SearchRecordName and CheckSQLQuery each overwrite that command's text and read
 * the result through DoQuery, so build the object first and call Close last.
 */
using Npgsql;
using Brimero.Models.Backend;
using System;

namespace Brimero.Src.ExternalDB
{
    public class PostgreSQL : IExternalBD
    {
        NpgsqlConnection PostgreSQLConnection;
        NpgsqlCommand PostgreSQLCommand;
        SQLRecordModel SQLRecordModel;

        public PostgreSQL(SQLRecordModel SQLRecordModel)
        {
            this.SQLRecordModel = SQLRecordModel;
            string str = "Server=" + SQLRecordModel.SQLDataSource + ";" +
                "Database=" + SQLRecordModel.SQLDataBase + ";" +
                "User ID=" + SQLRecordModel.SQLUserName + ";" +
                "Password=" + SQLRecordModel.SQLPassword;
            // Logs the connection settings without the password.
            Output.WriteLine("Server=" + SQLRecordModel.SQLDataSource + ";Database=" + SQLRecordModel.SQLDataBase + ";User ID=" + SQLRecordModel.SQLUserName);
            PostgreSQLConnection = new NpgsqlConnection(str);
            // Opening here means a bad server or login throws from the constructor.
            PostgreSQLConnection.Open();
            PostgreSQLCommand = new NpgsqlCommand();
            PostgreSQLCommand.Connection = PostgreSQLConnection;
        }

        public void CheckConnection()
        {
            PostgreSQLCommand.CommandText = "select 1";
            PostgreSQLCommand.ExecuteScalar();
            Output.WriteLine("PostgreSQL connection successful");
        }

        string IExternalBD.SearchRecordName(NewCallModel newCallModel, ConnectedCallModel connectedCall, string externalLineName)
        {
            // Placeholders are replaced in this order by exact, case-sensitive match. Text values
            // go through EscapeValue and the two durations do not. A null text value makes Replace
            // drop the placeholder.
            PostgreSQLCommand.CommandText = SQLRecordModel.SQLQuery
                .Replace("{{CallId}}", newCallModel.CallId.ToString())
                .Replace("{{CalledId}}", EscapeValue(newCallModel.CalledId))
                .Replace("{{CallerId}}", EscapeValue(newCallModel.CallerId))
                .Replace("{{ExternalLineName}}", EscapeValue(externalLineName))
                .Replace("{{StartRingDateTime}}", EscapeValue(connectedCall.startRingString))
                .Replace("{{StartTalkDateTime}}", EscapeValue(connectedCall.startTalkString))
                .Replace("{{EndDateTime}}", EscapeValue(connectedCall.endString))
                .Replace("{{DurationRing}}", connectedCall.durationRing.ToString())
                .Replace("{{DurationTalk}}", connectedCall.durationTalk.ToString());
            Output.WriteLine(PostgreSQLCommand.CommandText);
            return DoQuery();
        }

        /// <summary>
        /// Runs the given text unchanged; no placeholders are filled.
        /// </summary>
        public string CheckSQLQuery(string query)
        {
            PostgreSQLCommand.CommandText = query;
            return DoQuery();
        }

        private static string EscapeValue(string value)
        {
            // Doubles single quotes so a value stays one quoted literal, e.g. 12'3 becomes 12''3.
            // Backslashes are left alone.
            return value == null ? null : value.Replace("'", "''");
        }

        private string DoQuery()
        {
            string mp3file = null;
            // The using block closes the reader before the shared command is reused.
            using (NpgsqlDataReader dataReader = PostgreSQLCommand.ExecuteReader())
            {
                while (dataReader.Read())
                {
                    // Keeps the first column of the last row read. With no rows the method returns
                    // null.
                    mp3file = dataReader[0].ToString();
                }
            }

            return mp3file;
        }

        public void Close()
        {
            PostgreSQLCommand.Dispose();
            PostgreSQLConnection.Dispose();
        }
    }
}
