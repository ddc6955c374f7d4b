/*
 * Drives the call-recording settings end to end over HTTP and checks the stored rows, rendered
 * forms, log text and the portal's attached records. `Record` posts the connection form and
 * `SqlQuery` posts the lookup query. `SetUpRecordingWith` chains these with the flag and the line
 * map in the order a user fills the page. `AnsweredCall` and `Attached` then place a call and wait
 * for its record to reach the portal. Tests that switch recording on turn it off again in
 * `finally`, so later tests start with it off.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brimero.Tests.Harness;

namespace Brimero.Tests
{
    public class RecordingTests
    {
        /// <summary>
        /// The `{{ExternalLineName}}` and `{{EndDateTime}}` placeholders are filled from the posted
        /// fields of the same names: line "rec-co01" gives "line_name = 'rec-co01'", as the check
        /// near the end of the query test expects.
        /// </summary>
        private const string Query = "SELECT file_name FROM records WHERE line_name = '{{ExternalLineName}}' AND start_time <= '{{EndDateTime}}' ORDER BY start_time";
        private static readonly string Folder = Path.Combine(Root, "run", "recordings");

        /// <summary>
        /// `ButtonType` selects the action: "CheckConnect" only tests the connection, and
        /// "SaveConnect" also stores it. The defaults make a connection that passes the check, and
        /// the tests override one argument to make it fail.
        /// </summary>
        private static JObject Record(string button, string type, string password = "recpass", string database = "recordings") =>
            JObject.Parse(PostText("/Home/SaveRecord", "ButtonType", button, "SQLRecordModel.SQLType", type, "SQLRecordModel.SQLDataSource", "127.0.0.1",
                "SQLRecordModel.SQLDataBase", database, "SQLRecordModel.SQLUserName", "recorder", "SQLRecordModel.SQLPassword", password, "SQLRecordModel.FilePatch", Folder));

        /// <summary>
        /// `AUTH_ID` defaults to the admin token. The query test passes other tokens to show they
        /// are refused.
        /// </summary>
        private static JObject SqlQuery(string button, string line = "", string auth = AdminToken) =>
            JObject.Parse(PostText("/Home/SaveSQLQuery", "AUTH_ID", auth, "ButtonType", button, "SQLRecordModel.SQLQuery", Query, "CallId", "1", "ExternalLineName", line, "EndDateTime", "2026-12-31T00:00:00"));

        /// <summary>
        /// Posts four mapped lines at indexes 0, 1, 5 and 6. Index 6 has an empty external name,
        /// and the stored-lines test shows it is left out of `recordLines`. "102" maps to
        /// "rec-none", which the MySQL test uses for a call that finds no file.
        /// </summary>
        private static void SaveRecordLines() =>
            Assert.Equal("True", PostText("/Home/SaveRecordLines", "RecordLineModel.index", "0", "RecordLineModel[0].DaldarenLineName", "101", "RecordLineModel[0].ExternalBDLineName", "rec-101",
                "RecordLineModel.index", "1", "RecordLineModel[1].DaldarenLineName", "102", "RecordLineModel[1].ExternalBDLineName", "rec-none",
                "RecordLineModel.index", "5", "RecordLineModel[5].DaldarenLineName", "CO01", "RecordLineModel[5].ExternalBDLineName", "rec-co01",
                "RecordLineModel.index", "6", "RecordLineModel[6].DaldarenLineName", "CO02", "RecordLineModel[6].ExternalBDLineName", ""));

        /// <summary>Recording set up on the settings page as a user does it, with no restart.</summary>
        private static void SetUpRecordingWith(string type)
        {
            // The steps run in the order of the page: call settings, recording flag, connection,
            // line map, then query.
            CallSetup();
            PostText("/Home/SaveNeedRecord", "NeedRecord", "true");
            Assert.True((bool)Record("SaveConnect", type)["Result"]);
            SaveRecordLines();
            Assert.True((bool)SqlQuery("SaveQuery")["Result"]);
        }

        /// <summary>A call rung, answered and hung up; returns its portal CALL_ID.</summary>
        private static string AnsweredCall(string caller, string ringExtra)
        {
            // `ringExtra` follows "line=", so "101&co=1" also sends a `co` parameter on the ring.
            string call = (string)Phone("ring", "line=" + ringExtra + "&from=" + caller)["callId"];
            string portalCall = (string)PortalCall(caller)["CALL_ID"];
            Phone("answer", "call=" + call);
            Phone("hangup", "call=" + call);
            return portalCall;
        }

        private static JToken Attached(string caller, string ringExtra)
        {
            string portalCall = AnsweredCall(caller, ringExtra);
            // Polls until the portal holds a record with this `CALL_ID`. `LastOrDefault` yields
            // null until then, which keeps `WaitFor` waiting.
            return WaitFor(() => PortalState()["records"].LastOrDefault(r => (string)r["CALL_ID"] == portalCall), r => r != null, "the record of " + portalCall);
        }

        /// <summary>
        /// The attached file arrives base64-encoded, so it is decoded to ASCII text and compared
        /// with the file on disk.
        /// </summary>
        private static string Content(JToken record) => Encoding.ASCII.GetString(System.Convert.FromBase64String((string)record["FILE_CONTENT"]));

        [Fact]
        public void ConnectionSettingsAreCheckedStoredAndShown()
        {
            // Stores the standard query before the checks. Its result is not asserted.
            SqlQuery("SaveQuery");
            Assert.True((bool)Record("CheckConnect", "2")["Result"]);
            Assert.True((bool)Record("CheckConnect", "3")["Result"]);
            // The log length is taken as a mark so that `WaitForLog` only searches text written
            // after this failing check.
            int mark = Log().Length;
            Assert.False((bool)Record("CheckConnect", "3", password: "wrong")["Result"]);
            WaitForLog(mark, "SaveRecord");
            // An empty database name also fails, with no log wait.
            Assert.False((bool)Record("CheckConnect", "2", database: "")["Result"]);
            mark = Log().Length;
            // Type "1" fails the check even with valid credentials.
            Assert.False((bool)Record("CheckConnect", "1")["Result"]);
            WaitForLog(mark, "SaveRecord");

            Assert.True((bool)Record("SaveConnect", "3")["Result"]);
            // `SaveConnect` also keeps the query saved earlier, so the single row holds both.
            var row = Db("SELECT * FROM record").Single();
            Assert.Equal(new[] { "3", "127.0.0.1", "recordings", "recorder", "recpass", Folder, Query },
                new[] { row["type"], row["dataSource"], row["dataBase"], row["username"], row["password"], row["filePatch"], row["sqlQuery"] });
            string shown = PostText("/Home/RefreshRecord");
            Assert.Contains("<option value=\"3\" selected>", shown);
            Assert.Contains("name=\"SQLRecordModel.FilePatch\" value=\"" + Folder + "\"", shown);
        }

        [Fact]
        public void RecordLinesAreStoredAndTheLinesReopened()
        {
            CallSetup();
            PostText("/Home/SaveNeedRecord", "NeedRecord", "true");
            try
            {
                int mark = Log().Length;
                SaveRecordLines();
                Assert.Equal(new[] { "101:rec-101", "102:rec-none", "CO01:rec-co01" }, Db("SELECT * FROM recordLines ORDER BY daldarenLineName").Select(r => r["daldarenLineName"] + ":" + r["externalBDLineName"]));
                string log = WaitForLog(mark, "k:CO01 v:rec-co01");
                Assert.Contains("k:1 v:rec-101", log);
                Assert.Contains("k:2 v:rec-none", log);
                Assert.Contains("name=\"RecordLineModel[5].ExternalBDLineName\" value=\"rec-co01\"", PostText("/Home/RefreshRecordLines"));
            }
            finally
            {
                PostText("/Home/SaveNeedRecord", "NeedRecord", "false");
            }
        }

        [Fact]
        public void TheQueryIsCheckedAgainstTheStoredConnectionAndSaved()
        {
            // Types "2" and "3" must return the same first file for line "rec-co01".
            foreach (string type in new[] { "2", "3" })
            {
                Assert.True((bool)Record("SaveConnect", type)["Result"]);
                JObject answer = SqlQuery("CheckQuery", "rec-co01");
                Assert.Equal("rec-co01-0001.wav", (string)answer["FileName"]);
                Assert.Contains("line_name = 'rec-co01' AND start_time <= '2026-12-31T00:00:00'", (string)answer["Query"]);
            }
            // Only a portal administrator runs or saves a query.
            foreach (string auth in new[] { "token-boris", "" })
                foreach (string button in new[] { "CheckQuery", "SaveQuery" })
                    Assert.False((bool)SqlQuery(button, "rec-co01", auth)["Result"]);
            // Saves the query again with the admin token after the refused attempts.
            Assert.True((bool)SqlQuery("SaveQuery")["Result"]);
            Assert.Equal(Query, Db("SELECT sqlQuery FROM record").Single()["sqlQuery"]);
            Assert.Contains(System.Net.WebUtility.HtmlEncode(Query), PostText("/Home/RefreshSQLQuery"));

            // With the stored query emptied, the page after a restart shows a built-in query
            // instead.
            Db("UPDATE record SET sqlQuery = ''");
            RestartApp();
            Assert.Contains("SELECT FileName FROM Records WHERE IDC in", PostText("/Home/RefreshSQLQuery"));
            // Puts `Query` back so later tests read the expected query.
            SqlQuery("SaveQuery");
        }

        [Fact]
        public void MySqlRecordingSwitchedToOnThePageIsAttachedByLineId()
        {
            SetUpRecordingWith("3");
            try
            {
                // A first call is attached under type "3" before the switch.
                Attached(NewNumber(), "101");
                // The type is switched to "2" with no restart. The log after the mark must show a
                // MySQL connection and no PostgreSQL one.
                Assert.True((bool)Record("SaveConnect", "2")["Result"]);
                int mark = Log().Length;
                JToken record = Attached(NewNumber(), "101");
                Assert.Equal("rec-101-0001.wav", (string)record["FILENAME"]);
                Assert.Equal(File.ReadAllText(Path.Combine(Folder, "rec-101-0001.wav")), Content(record));
                Assert.Contains("MySQL connection successful", Log().Substring(mark));
                Assert.DoesNotContain("PostgreSQL connection successful", Log().Substring(mark));

                mark = Log().Length;
                string portalCall = AnsweredCall(NewNumber(), "102");
                WaitFor(() => Regex.Matches(Log().Substring(mark), "fileName пуст").Count, n => n == 10, "ten tries", 30);
                Assert.DoesNotContain(PortalState()["records"], r => (string)r["CALL_ID"] == portalCall);
            }
            finally
            {
                PostText("/Home/SaveNeedRecord", "NeedRecord", "false");
            }
        }

        [Fact]
        public void PostgreSqlRecordingSetUpOnThePageIsAttachedByTrunk()
        {
            SetUpRecordingWith("3");
            try
            {
                int mark = Log().Length;
                // The `co=1` parameter makes the call come in on trunk CO01, so its file is looked
                // up through "rec-co01".
                JToken record = Attached(NewNumber(), "101&co=1");
                Assert.Equal("rec-co01-0001.wav", (string)record["FILENAME"]);
                Assert.Equal(File.ReadAllText(Path.Combine(Folder, "rec-co01-0001.wav")), Content(record));
                Assert.Contains("PostgreSQL connection successful", Log().Substring(mark));
            }
            finally
            {
                PostText("/Home/SaveNeedRecord", "NeedRecord", "false");
            }
        }
    }
}
