/*
 * Runs a configured SQL query against a SQL Server database to look up one value for a call,
 * filling placeholders from call fields. The constructor opens one connection and one reusable
 * command. SearchRecordName and CheckSQLQuery each overwrite that command's text and read it
 * through DoQuery, so build the object first and call Close last.
 */
using Brimero.Models.Backend;
using System;
using System.Data.SqlClient;

namespace Brimero.Src
{
    using ExternalDB;

    public class MSSQL : IExternalBD
    {
        SqlConnection MSSQLConnection;
        SqlCommand MSSQLCommand;
        SQLRecordModel SQLRecordModel;

        public MSSQL(SQLRecordModel SQLRecordModel)
        {
            this.SQLRecordModel = SQLRecordModel;
            // Persist Security Info=True keeps the password in ConnectionString after the
            // connection opens.
            string str = "Data Source=" + SQLRecordModel.SQLDataSource + ";" + "Initial Catalog=" + SQLRecordModel.SQLDataBase + ";" +
                "Persist Security Info=True;" +
                "User ID=" + SQLRecordModel.SQLUserName + ";" +
                "Password=" + SQLRecordModel.SQLPassword;
            // Logs the connection settings without the password.
            Output.WriteLine("Data Source=" + SQLRecordModel.SQLDataSource + ";Initial Catalog=" + SQLRecordModel.SQLDataBase + ";User ID=" + SQLRecordModel.SQLUserName);
            MSSQLConnection = new SqlConnection(str);
            // A bad server or login throws from the constructor here.
            MSSQLConnection.Open();
            MSSQLCommand = new SqlCommand();
            MSSQLCommand.Connection = MSSQLConnection;
        }

        public void CheckConnection()
        {
            MSSQLCommand.CommandText = "select 1";
            MSSQLCommand.ExecuteScalar();
            Output.WriteLine("MSSQL connection successful");
        }

        /// <summary>
        /// This is an explicit interface implementation, callable only through an IExternalBD
        /// reference.
        /// </summary>
        string ExternalDB.IExternalBD.SearchRecordName(NewCallModel newCallModel, ConnectedCallModel connectedCall, string externalLineName)
        {
            // Placeholders are replaced in order by exact, case-sensitive match; only text values
            // are escaped. A null text value makes Replace remove the placeholder.
            MSSQLCommand.CommandText = SQLRecordModel.SQLQuery
                .Replace("{{CallId}}", newCallModel.CallId.ToString())
                .Replace("{{CalledId}}", EscapeValue(newCallModel.CalledId))
                .Replace("{{CallerId}}", EscapeValue(newCallModel.CallerId))
                .Replace("{{ExternalLineName}}", EscapeValue(externalLineName))
                .Replace("{{StartRingDateTime}}", EscapeValue(connectedCall.startRingString))
                .Replace("{{StartTalkDateTime}}", EscapeValue(connectedCall.startTalkString))
                .Replace("{{EndDateTime}}", EscapeValue(connectedCall.endString))
                .Replace("{{DurationRing}}", connectedCall.durationRing.ToString())
                .Replace("{{DurationTalk}}", connectedCall.durationTalk.ToString());
            Output.WriteLine(MSSQLCommand.CommandText);
            return DoQuery();
        }

        /// <summary>
        /// Logs and runs the given text as is, with no placeholder filling.
        /// </summary>
        public string CheckSQLQuery(string query)
        {
            MSSQLCommand.CommandText = query;
            Output.WriteLine(MSSQLCommand.CommandText);
            return DoQuery();
        }

        private static string EscapeValue(string value)
        {
            // Doubles single quotes, so 12'3 becomes 12''3 inside a quoted literal.
            return value == null ? null : value.Replace("'", "''");
        }

        private string DoQuery()
        {
            string mp3file = null;
            // The using block closes the reader before the shared command runs again.
            using (SqlDataReader dataReader = MSSQLCommand.ExecuteReader())
            {
                while (dataReader.Read())
                {
                    // Keeps the first column of the last row read. If there are no rows, null is
                    // returned.
                    mp3file = dataReader[0].ToString();
                }
            }

            return mp3file;
        }

        public void Close()
        {
            MSSQLCommand.Dispose();
            MSSQLConnection.Dispose();
        }
    }
}
