/*
 * Restarts the application and checks, through the exchange simulator's state and the log, that it
 * reconnects, logs in again with the right result and reopens the lines it had stored.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brimero.Tests.Harness;

namespace Brimero.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Counts logins by user "brimero" with the given success flag. Tests compare counts before
        /// and after so that earlier logins do not matter.
        /// </summary>
        private static int Logins(JObject exchange, bool ok) => exchange["logins"].Count(l => (string)l["user"] == "brimero" && (bool)l["ok"] == ok);

        private static string[] OpenLines() => ExchangeState()["lines"].Where(l => (bool)l["open"]).Select(l => (string)l["name"]).ToArray();

        [Fact]
        public void RestartClosesTheLinesAndOpensTheStoredOnesAgain()
        {
            Assert.Equal("True", PostText("/Home/SaveLines", LineFields("101", "101", "102", "102")));
            string[] open = OpenLines();
            Assert.Contains("101", open);
            Assert.Contains("102", open);
            JObject before = ExchangeState();
            int mark = Log().Length;

            RestartApp();

            // Waits until a disconnect and a successful login have both been counted since before
            // the restart. `sessions` equal to 1 means the old session was not kept alongside the
            // new one.
            JObject after = WaitFor(ExchangeState, s => (int)s["disconnects"] > (int)before["disconnects"] && Logins(s, true) > Logins(before, true), "a disconnect and a new login");
            Assert.Equal(1, (int)after["sessions"]);
            // The reopened lines must be the same names in the same order.
            WaitFor(OpenLines, reopened => reopened.SequenceEqual(open), "the lines opened again");
            string log = Log().Substring(mark);
            Assert.Contains("closed line id [[1, 101]]", log);
            Assert.Contains("loaded 7 lines", log);
            Assert.DoesNotContain("Application_Start", log);
        }

        [Fact]
        public void WrongExchangePasswordIsLoggedAndRetried()
        {
            JObject before = ExchangeState();
            int mark = Log().Length;
            Phone("setpassword", "value=other");
            try
            {
                RestartApp();
                // At least two refused logins show that the app keeps retrying after a wrong
                // password.
                WaitFor(ExchangeState, s => Logins(s, false) >= Logins(before, false) + 2, "two refused logins", 30);
                Assert.Contains("Error connect to Rancom server", Log().Substring(mark));
            }
            finally
            {
                // Restores the exchange password even if the wait fails.
                Phone("setpassword", "value=ranc0m");
            }
            // Once the password is restored, the retries must lead to a successful login.
            WaitFor(ExchangeState, s => Logins(s, true) > Logins(before, true), "the retry that logs in", 30);
        }
    }
}
