/*
 * Reaches the application, the portal and the exchange over HTTP at fixed local ports. It also
 * reads the application's daily log and its SQLite database from the repository tree found above
 * the test binaries. Every network helper blocks on .Result, so failures surface as
 * AggregateException, which WaitFor treats as not yet done and retries every 200 ms until its
 * deadline. Log checks work with marks: a test records the log's length, acts, then waits for text
 * written after the mark. The settings helpers post the application's forms and assert its
 * answers, and the assembly attribute runs tests one at a time because they all share this one
 * running system.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimero.Tests
{
    /// <summary>
    /// Reaches the running program as the portal and the phones do: the application through nginx,
    /// the portal stand-in's REST API and state, the exchange stand-in's control port.
    /// </summary>
    public static class Harness
    {
        public const string App = "http://127.0.0.1:8080";
        public const string Portal = "http://127.0.0.1:8091";
        public const string Exchange = "http://127.0.0.1:8093";
        /// <summary>
        /// The admin's token, the default for Install, click-to-call events and portal REST calls.
        /// </summary>
        public const string AdminToken = "token-anna";

        /// <summary>
        /// Found once, on first use of the class: the nearest ancestor of the test binaries' folder
        /// that holds src/Web.config. The log, database, Web.config and pid file paths are all
        /// built from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Redirects are not followed, so a redirect comes back with its own status and the wait
        /// for 200 OK in RestartApp does not accept it. A request may run up to three minutes
        /// before it fails.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(3) };

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "Web.config"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>Form fields as name, value, name, value ...</summary>
        public static HttpResponseMessage Post(string path, params string[] fields)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            // Fields are taken in pairs, so ("event", "X", "data[USER_ID]", "1") is sent as
            // event=X&data%5BUSER_ID%5D=1. An odd count throws IndexOutOfRangeException on the
            // missing value.
            for (int i = 0; i < fields.Length; i += 2) pairs.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            // A connection failure comes wrapped in AggregateException, the type that WaitFor
            // retries. A non-success status is returned, not thrown.
            return Http.PostAsync(App + path, new FormUrlEncodedContent(pairs)).Result;
        }

        public static string PostText(string path, params string[] fields) => Post(path, fields).Content.ReadAsStringAsync().Result;

        /// <summary>
        /// A non-success status throws, wrapped in AggregateException by .Result, and the body must
        /// be JSON.
        /// </summary>
        public static JToken Get(string url) => JToken.Parse(Http.GetStringAsync(url).Result);

        public static JObject PortalState() => (JObject)Get(Portal + "/_state");

        public static JObject ExchangeState() => (JObject)Get(Exchange + "/state");

        /// <summary>A portal REST call made as the portal's own user would.</summary>
        public static JToken PortalRest(string method, string query, string token = AdminToken) => Get(Portal + "/rest/" + method + "?auth=" + token + "&" + query);

        /// <summary>A control command of the exchange stand-in: ring, answer, hangup, dial, setpassword.</summary>
        public static JObject Phone(string action, string query) => (JObject)Get(Exchange + "/" + action + "?" + query);

        /// <summary>
        /// Calls probe every 200 ms until done accepts its value, then returns that value. An
        /// AggregateException from the probe counts as not done, and its inner message is kept as
        /// the last value seen; any other exception ends the wait at once. The deadline is checked
        /// after each probe, so a value accepted past it still wins. With the default 20 s, that is
        /// about 100 probes before the TimeoutException, which names what was awaited and what was
        /// last seen.
        /// </summary>
        public static T WaitFor<T>(Func<T> probe, Func<T, bool> done, string what, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                object seen;
                try
                {
                    T value = probe();
                    if (done(value)) return value;
                    seen = value;
                }
                catch (AggregateException e)
                {
                    seen = e.InnerException.Message;
                }
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("waited for " + what + "; last seen: " + seen);
                Thread.Sleep(200);
            }
        }

        public static string Log()
        {
            // The file is chosen by today's local date.
            string path = Path.Combine(Root, "src", "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            // FileShare.ReadWrite lets the file open while the application holds it open for
            // writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>Waits for a log line written after the mark (the log's length when taken).</summary>
        public static string WaitForLog(int mark, string text, int seconds = 20) =>
            WaitFor(() => Log().Substring(mark), log => log.Contains(text), "log line '" + text + "'", seconds);

        /// <summary>Runs a statement on db.sqlite and returns the rows it reads, if any.</summary>
        public static List<Dictionary<string, string>> Db(string sql)
        {
            // Each value comes back as its string form, with DBNull as "", keyed by column name. A
            // statement that reads no rows gives an empty list.
            var rows = new List<Dictionary<string, string>>();
            // Opens a new connection on each call and closes it at the end of the using, so no
            // connection stays open between calls.
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(Root, "src", "db.sqlite") + ";Version=3;"))
            {
                connection.Open();
                using (var reader = new SQLiteCommand(sql, connection).ExecuteReader())
                    while (reader.Read())
                        rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader[i].ToString()));
            }
            return rows;
        }

        /// <summary>
        /// Touches Web.config, which ends the application, and sends the request that starts it
        /// again; returns once the new start has been logged.
        /// </summary>
        public static void RestartApp()
        {
            // The mark is taken before the touch, so the Stop and Init lines must both come from
            // this restart.
            int mark = Log().Length;
            File.SetLastWriteTimeUtc(Path.Combine(Root, "src", "Web.config"), DateTime.UtcNow);
            // Waiting for the stop first means the POST below reaches the restarted application
            // and not the old one.
            WaitForLog(mark, "Brimero Stop");
            // This first request starts the application again. Failures while it is down are
            // retried for up to 120 s.
            WaitFor(() => Post("/").StatusCode, code => code == System.Net.HttpStatusCode.OK, "the application", 120);
            WaitForLog(mark, "Brimero Init");
        }

        /// <summary>
        /// Sends the token with an expiry of 3600 and a refresh id made of "refresh-" followed by
        /// the token.
        /// </summary>
        public static void Install(string token = AdminToken) =>
            Post("/Install", "AUTH_ID", token, "AUTH_EXPIRES", "3600", "REFRESH_ID", "refresh-" + token);

        public static string[] LineFields(params string[] nameNumber)
        {
            var fields = new List<string>();
            // Each name and number pair becomes one list item for MVC binding, with an explicit
            // .index entry. The index is the pair's position in the flat array, so
            // LineFields("101", "101", "102", "102") gives items 0 and 2, which the .index entries
            // let the binder accept although they are not consecutive.
            for (int i = 0; i < nameNumber.Length; i += 2)
                fields.AddRange(new[] { "WebLineModel.index", "" + i, "WebLineModel[" + i + "].Name", nameNumber[i], "WebLineModel[" + i + "].Number", nameNumber[i + 1] });
            return fields.ToArray();
        }

        public static void SaveLeadFlags(bool incoming = true, bool outgoing = false, bool inner = false, bool ddiInLead = false, bool ddiInCallCard = false, bool keepCardOpen = false)
        {
            // "" + bool gives "True" or "False", and the endpoint must answer exactly "True".
            // keepCardOpen is sent as NeedCloseCallCard.
            Assert.Equal("True", PostText("/Home/SaveLeadParams", "LeadWithIncomingCalls", "" + incoming, "LeadWithOutgoingCalls", "" + outgoing,
                "LeadBetweenInnerCalls", "" + inner, "DDIInLead", "" + ddiInLead, "DDIInCallCard", "" + ddiInCallCard, "NeedCloseCallCard", "" + keepCardOpen));
        }

        public static void SaveNumbers(string digit, string length, params string[] rules)
        {
            // Rules come in groups of four strings: Start, Min, Replace and ExternalLine.
            // rules.Length / 4 drops a trailing incomplete group, so ten strings give two rules,
            // indexed 0 and 1. With no rules, as in CallSetup, only the outside digit and the
            // inner length are posted.
            var fields = new List<string> { "ButtonType", "saveBtn", "ExternalLineDigit", digit, "InnerPhoneLength", length };
            for (int i = 0; i < rules.Length / 4; i++)
                fields.AddRange(new[] { "PhoneReplacingRules.index", "" + i, "PhoneReplacingRules[" + i + "].Start", rules[4 * i], "PhoneReplacingRules[" + i + "].Min", rules[4 * i + 1],
                    "PhoneReplacingRules[" + i + "].Replace", rules[4 * i + 2], "PhoneReplacingRules[" + i + "].ExternalLine", rules[4 * i + 3] });
            Assert.Contains("\"Result\":true", PostText("/Home/SaveNumberParams", fields.ToArray()));
        }

        /// <summary>
        /// The setup every call test starts from: the admin's token installed, lines 101, 102 and
        /// 105 controlled, 103 redirected in ACD mode, no number rules, and no call left ringing.
        /// </summary>
        public static void CallSetup()
        {
            // Installs the token first, so the settings posts below run with the admin's token
            // installed.
            Install();
            Assert.Equal("True", PostText("/Home/SaveLines", LineFields("101", "101", "102", "102", "105", "105")));
            Assert.Equal("True", PostText("/Home/SaveRedirectLines", "NeedRedirect", "true", "WebRedirectLineModel.index", "0",
                "WebRedirectLineModel[0].Name", "103", "WebRedirectLineModel[0].NeedRedirect", "true"));
            SaveNumbers("9", "3");
            SaveLeadFlags();
            // Every exchange call that is not idle is hung up, so a call left ringing by an
            // earlier test cannot raise events during this one.
            foreach (var call in ExchangeState()["calls"].Where(c => (string)c["State"] != "idle"))
                Phone("hangup", "call=" + call["CallId"]);
        }

        /// <summary>
        /// The seed comes from the clock: Ticks / 10,000,000 is seconds, kept modulo 100000. Each
        /// NewNumber increments the counter atomically, takes it modulo 10^8 and pads it to eight
        /// digits after "749", so a counter of 43210 yields "74900043211".
        /// </summary>
        private static int unique = (int)(DateTime.Now.Ticks / 10000000 % 100000);

        /// <summary>A number that no earlier call used: 11 digits starting with 7.</summary>
        public static string NewNumber() => "749" + (Interlocked.Increment(ref unique) % 100000000).ToString("D8");

        /// <summary>
        /// Waits until the portal lists a call with this number and returns the newest one, so a
        /// number called twice gives its later call.
        /// </summary>
        public static JObject PortalCall(string phone) =>
            WaitFor(() => PortalState()["calls"].LastOrDefault(c => (string)c["PHONE_NUMBER"] == phone) as JObject, c => c != null, "a portal call with " + phone);
    }
}
