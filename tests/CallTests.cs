/*
 * Drives the running connector end to end through its outside parties. Calls are rung, dialled,
 * answered and hung up through the exchange's control port, and the results are read back from the
 * portal's state, the exchange's state, the application log and the local database. xUnit builds a
 * new instance for each test, so the constructor's CallSetup resets lines, number rules and lead
 * flags and hangs up leftover calls before every test. Most checks wait rather than look once,
 * because the effects of a phone action reach the portal after the control request has returned.
 * All tests share one running application and portal, so they rely on the one-at-a-time setting in
 * Harness.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brimero.Tests.Harness;

namespace Brimero.Tests
{
    public class CallTests
    {
        /// <summary>
        /// xUnit creates the class once per test, so this runs before every test. Settings that a
        /// test changes are reset here even when that test failed before restoring them.
        /// </summary>
        public CallTests()
        {
            CallSetup();
        }

        /// <summary>
        /// Polls the portal until the call with this CALL_ID is marked finished. Single must find
        /// exactly one such call on every probe. Its InvalidOperationException is not an
        /// AggregateException, so WaitFor does not retry it, and a call that is not yet registered
        /// fails the test at once. Callers therefore wait for the registration first.
        /// </summary>
        private static JObject Finished(string callId) =>
            WaitFor(() => (JObject)PortalState()["calls"].Single(c => (string)c["CALL_ID"] == callId), c => (bool)c["finished"], "finish of " + callId);

        /// <summary>
        /// extra is appended to the query as it is, so it must begin with "&amp;", as in
        /// "&amp;to=199". The id returned is the exchange's call id, not the portal's CALL_ID.
        /// </summary>
        private static string Ring(string line, string from, string extra = "") => (string)Phone("ring", "line=" + line + "&from=" + from + extra)["callId"];

        /// <summary>
        /// Phones of every dial the exchange has recorded, oldest first, so Last() is the newest
        /// dial.
        /// </summary>
        private static string[] Dials() => ExchangeState()["dials"].Select(d => (string)d["phone"]).ToArray();

        /// <summary>
        /// Posts the portal's click-to-call event to /handler as form fields. The response is not
        /// examined, so the effects are checked through the exchange's dials, the log or the
        /// portal.
        /// </summary>
        private static void ClickToCall(string userId, string number, string callId, string token = AdminToken) =>
            Post("/handler", "event", "ONEXTERNALCALLSTART", "data[PHONE_NUMBER]", number, "data[USER_ID]", userId, "data[CALL_ID]", callId, "auth[access_token]", token);

        /// <summary>
        /// The type column of every queued row, in id order. The queue test compares this exact
        /// sequence.
        /// </summary>
        private static string[] Queued() => Db("SELECT type FROM NotSendedCalls ORDER BY id").Select(r => r["type"]).ToArray();

        /// <summary>Takes the portal stand-in off the network, or back, keeping its state, and waits until it is so.</summary>
        private static void PortalReachable(bool reachable)
        {
            // The same signal is sent in both directions, so the argument does not choose the
            // direction; it only names the state to wait for. Called with the state the portal
            // already has, the toggle goes the other way and the wait times out.
            Process.Start("kill", "-USR1 " + File.ReadAllText(Path.Combine(Root, "run", "portal.pid")).Trim()).WaitForExit();
            // PortalState throws AggregateException while the portal is unreachable, and the probe
            // turns that into false.
            WaitFor(() => { try { return PortalState() != null; } catch (AggregateException) { return false; } }, up => up == reachable, "the portal " + (reachable ? "back" : "gone"));
        }

        [Fact]
        public void IncomingCallIsRegisteredShownFinishedAndHidden()
        {
            string caller = NewNumber();
            string call = Ring("101", caller);
            JObject registered = PortalCall(caller);
            Assert.Equal(new[] { "2", "1", "101", "1" }, new[] { (string)registered["TYPE"], (string)registered["USER_ID"], (string)registered["USER_PHONE_INNER"], (string)registered["CRM_CREATE"] });
            WaitFor(() => PortalCall(caller)["shown"], shown => shown.Any(), "the card shown");

            Phone("answer", "call=" + call);
            // The 2.1 s pause makes the talk time at least 2 whole seconds. The upper bound of 5
            // below leaves room for delays in delivering the events.
            Thread.Sleep(2100);
            Phone("hangup", "call=" + call);

            JObject finished = Finished((string)registered["CALL_ID"]);
            Assert.InRange((int)finished["duration"], 2, 5);
            Assert.Contains("1", finished["hidden"].Select(u => (string)u));
        }

        [Fact]
        public void CallOnALineThatNoUserHasIsLoggedAndNotRegistered()
        {
            // The mark is the log's length before the call, so WaitForLog only sees lines written
            // after it.
            int mark = Log().Length;
            string caller = NewNumber();
            Ring("105", caller);
            WaitForLog(mark, "Пользователь с телефоном 105 не найден");
            Assert.DoesNotContain(PortalState()["calls"], c => (string)c["PHONE_NUMBER"] == caller);
        }

        [Fact]
        public void OutgoingCallIsRegisteredForTheLinesUserAndFinished()
        {
            // Builds an 11-digit number starting with 8, which is dialled with CallSetup's outside
            // line digit 9 in front, and expects the portal call under the number without that
            // digit. For example, NewNumber "74900043211" gives "84900043211", dialled as
            // "984900043211".
            string called = "8" + NewNumber().Substring(1);
            string call = (string)Phone("dial", "line=102&to=9" + called)["callId"];
            JObject registered = PortalCall(called);
            Assert.Equal(new[] { "1", "2", "102", "0" }, new[] { (string)registered["TYPE"], (string)registered["USER_ID"], (string)registered["USER_PHONE_INNER"], (string)registered["CRM_CREATE"] });
            Phone("hangup", "call=" + call);
            JObject finished = Finished((string)registered["CALL_ID"]);
            // The call was hung up without being answered, so only the dialling user 2 saw the
            // card and the duration is 0.
            Assert.Equal(new[] { "2" }, finished["shown"].Select(u => (string)u));
            Assert.Equal(0, (int)finished["duration"]);
        }

        [Fact]
        public void ClickToCallDialsFromTheUsersLineAndHidesThePortalsCard()
        {
            string number = NewNumber();
            // The call is registered on the portal by REST under the admin token, so the
            // click-to-call event carries an existing CALL_ID.
            string portalCall = (string)PortalRest("telephony.externalcall.register.json", "USER_ID=1&TYPE=1&CRM_CREATE=0&PHONE_NUMBER=" + number)["result"]["CALL_ID"];

            ClickToCall("1", number, portalCall);

            // There is no wait here: the dial must already be recorded when the handler's answer
            // returns. It is expected on line id 1, with the outside digit 9 in front of the
            // number.
            JToken dial = ExchangeState()["dials"].Last();
            Assert.Equal(new[] { "1", "9" + number }, new[] { (string)dial["lineId"], (string)dial["phone"] });
            // The exchange lists the dialled call with CalledId equal to the number without the 9.
            // Its exchange call id is then used to answer and hang up.
            string call = (string)WaitFor(() => ExchangeState()["calls"].Last(), c => (string)c["CalledId"] == number, "the dialled call")["CallId"];
            Phone("answer", "call=" + call);
            Phone("hangup", "call=" + call);
            WaitFor(() => PortalState()["calls"].Single(c => (string)c["CALL_ID"] == portalCall)["hidden"], h => h.Any(u => (string)u == "1"), "the portal's card hidden");

            // The exchange rings the user's phone for the portal's call: that call's card is shown,
            // and no call of its own is registered.
            number = NewNumber();
            string caller = NewNumber();
            portalCall = (string)PortalRest("telephony.externalcall.register.json", "USER_ID=1&TYPE=1&CRM_CREATE=0&PHONE_NUMBER=" + number)["result"]["CALL_ID"];
            ClickToCall("1", number, portalCall);
            // The caller differs from the clicked number, so the connector must tie this ringing
            // to the portal's pending call through the number passed in "to", not through the
            // caller.
            Ring("101", caller, "&to=" + number);
            WaitFor(() => PortalState()["calls"].Single(c => (string)c["CALL_ID"] == portalCall)["shown"], s => s.Any(u => (string)u == "1"), "the portal's card shown");
            Assert.DoesNotContain(PortalState()["calls"], c => (string)c["PHONE_NUMBER"] == caller);
        }

        [Fact]
        public void ClickToCallByAUserWithoutAnInnerNumberIsLoggedNotDialledAndFinished()
        {
            // Vera's inner number is empty; Dina's record has no such field at all.
            foreach (var user in new[] { new[] { "3", "token-vera" }, new[] { "5", "token-dina" } })
            {
                // Each pass takes a fresh log mark and a fresh number, so the second pass cannot
                // succeed on the first pass's log line or dial.
                int mark = Log().Length;
                string number = NewNumber();
                string portalCall = (string)PortalRest("telephony.externalcall.register.json", "USER_ID=" + user[0] + "&TYPE=1&CRM_CREATE=0&PHONE_NUMBER=" + number, user[1])["result"]["CALL_ID"];
                ClickToCall(user[0], number, portalCall, user[1]);
                WaitForLog(mark, "У пользователя не указан телефон");
                // This is checked once, not awaited. It runs after the log line, which is written
                // instead of a dial.
                Assert.DoesNotContain("9" + number, Dials());
                JObject finished = Finished(portalCall);
                // The portal call is still finished, with status VISTATUS503 and the logged text
                // as its failure reason.
                Assert.Equal("VISTATUS503", (string)finished["status_code"]);
                Assert.StartsWith("У пользователя не указан телефон", (string)finished["failed_reason"]);
            }
        }

        [Fact]
        public void NumberRulesShapeTheDialledNumber()
        {
            // Sets outside digit 9, inner length 3 and two rules of four fields each (Start, Min,
            // Replace, ExternalLine). A number starting with 8 and at least 11 digits long gets
            // its 8 replaced by 7, plus the outside digit. A number starting with 00 and at least
            // 5 digits long has the 00 dropped, with no outside digit.
            SaveNumbers("9", "3", "8", "11", "7", "True", "00", "5", "", "False");
            try
            {
                // Substring(4) keeps the last seven digits, for example "74900043211" gives
                // "0043211". So the first case has 11 digits and reaches Min, while the third case
                // has 6 digits and reaches neither rule but is longer than 3, giving "9849004".
                string tail = NewNumber().Substring(4);
                var cases = new[]
                {
                    new[] { "8495" + tail, "97495" + tail },  // first rule: 8 becomes 7, outside line digit in front
                    new[] { "00" + tail, tail },              // second rule: 00 dropped, no outside line digit
                    new[] { "849" + tail.Substring(0, 3), "9849" + tail.Substring(0, 3) }, // shorter than Min: no rule, longer than inner
                    new[] { "104", "104" }                     // inner number: as it is
                };
                foreach (var c in cases)
                {
                    // Every case reuses one CALL_ID. Only the dialled number is checked, read as
                    // the newest dial right after each post.
                    ClickToCall("1", c[0], "externalCall.rules");
                    Assert.Equal(c[1], Dials().Last());
                }
            }
            finally
            {
                // The finally restores numbering without rules even when an assertion fails; the
                // next CallSetup does so again.
                SaveNumbers("9", "3");
            }
        }

        [Fact]
        public void LeadCreationFollowsTheLeadFlags()
        {
            // Places one call and returns the CRM_CREATE of its registration. When outgoing is
            // true, from is the number dialled from the line rather than the caller.
            string CrmCreate(string line, string from, bool outgoing = false)
            {
                // Only calls registered after this count are searched, so an earlier portal call
                // with the same number is never read. This relies on the portal appending new
                // calls to its list.
                int known = PortalState()["calls"].Count();
                string call = outgoing ? (string)Phone("dial", "line=" + line + "&to=" + from)["callId"] : Ring(line, from);
                string registered = (string)WaitFor(() => PortalState()["calls"].Skip(known).FirstOrDefault(c => (string)c["PHONE_NUMBER"] == from), c => c != null, "registration of " + from)["CRM_CREATE"];
                Phone("hangup", "call=" + call);
                Thread.Sleep(300);
                return registered;
            }

            SaveLeadFlags(incoming: true, outgoing: false, inner: false);
            Assert.Equal("1", CrmCreate("101", NewNumber()));
            Assert.Equal("0", CrmCreate("102", NewNumber(), outgoing: true));
            Assert.Equal("0", CrmCreate("101", "102"));

            // With the flags reversed, an external incoming call gives 0, and outgoing calls and
            // calls between inner numbers in either direction give 1.
            SaveLeadFlags(incoming: false, outgoing: true, inner: true);
            Assert.Equal("0", CrmCreate("101", NewNumber()));
            Assert.Equal("1", CrmCreate("102", NewNumber(), outgoing: true));
            Assert.Equal("1", CrmCreate("101", "105"));
            Assert.Equal("1", CrmCreate("102", "104", outgoing: true));
            // These defaults are not restored in a finally; after a failed assertion, the next
            // CallSetup resets them.
            SaveLeadFlags();
        }

        [Fact]
        public void AcdCallsAreRedirectedToTheResponsibleUser()
        {
            var expected = new[] { new[] { "74951110001", "104" }, new[] { "74951110002", "102" }, new[] { "74951110003", "101" } };
            foreach (var pair in expected)
            {
                string call = Ring("103", pair[0]);
                // Waits for a redirect recorded for this exchange call id.
                var redirect = WaitFor(() => ExchangeState()["redirects"].LastOrDefault(r => (string)r["callId"] == call), r => r != null, "redirect of " + pair[0]);
                Assert.Equal(pair[1], (string)redirect["phone"]);
                Phone("hangup", "call=" + call);
            }

            // A caller that no pair names: the connector logs the call id with line id 3 and
            // records no redirect.
            int mark = Log().Length;
            string unknown = Ring("103", NewNumber());
            WaitForLog(mark, "callId: " + unknown + ",\tlineId: 3");
            Assert.DoesNotContain(ExchangeState()["redirects"], r => (string)r["callId"] == unknown);
            Assert.DoesNotContain(PortalState()["calls"], c => (string)c["USER_PHONE_INNER"] == "1");
        }

        [Fact]
        public void DdiIsWrittenIntoTheCreatedLead()
        {
            SaveLeadFlags(ddiInLead: true);
            string caller = NewNumber();
            string call = Ring("101", caller, "&ddi=4957001122&ddiname=Sales");
            PortalCall(caller);
            // Single needs the lead to exist on the first probe, because only AggregateException
            // is retried. The wait is for UF_CRM_DDI to be filled, in the form "number (name)".
            var lead = WaitFor(() => PortalState()["leads"].Single(l => (string)l["PHONE"] == caller), l => l["UF_CRM_DDI"] != null, "the DDI in the lead");
            Assert.Equal("4957001122 (Sales)", (string)lead["UF_CRM_DDI"]);
            Phone("hangup", "call=" + call);
            SaveLeadFlags();
        }

        [Fact]
        public void CallCardShowsTheDdiOfTheLiveCall()
        {
            // keepCardOpen is sent as NeedCloseCallCard, and the card is then expected to render
            // needStateOpenCard as True.
            SaveLeadFlags(ddiInCallCard: true, keepCardOpen: true);
            string caller = NewNumber();
            string call = Ring("101", caller, "&ddi=4957003344&ddiname=Support");
            string portalCall = (string)PortalCall(caller)["CALL_ID"];

            // The card is requested with the portal's CALL_ID inside the JSON of
            // PLACEMENT_OPTIONS, from which the connector finds the live call's DDI. The checks
            // below match exact markup, so any change to the card's HTML breaks them.
            string card = PostText("/CallCard", "PLACEMENT_OPTIONS", "{\"CALL_ID\":\"" + portalCall + "\"}");

            Assert.Contains("<span id=\"ddi\">4957003344</span> (<span id=\"ddiName\">Support</span>)", card);
            Assert.Contains("<p hidden id=\"needStateOpenCard\">True</p>", card);
            Phone("hangup", "call=" + call);
            SaveLeadFlags();
        }

        [Fact]
        public void CallsMadeWhileThePortalIsDownAreQueuedAndReplayedOnce()
        {
            string[] numbers = { "8" + NewNumber().Substring(1), "8" + NewNumber().Substring(1), NewNumber(), NewNumber(), NewNumber(), NewNumber() };
            // This call is rung and registered before the outage, but hung up only while the
            // portal is down.
            string started = Ring("101", numbers[2], "&to=199");
            PortalCall(numbers[2]);
            int mark = Log().Length;
            PortalReachable(false);
            try
            {
                // Rung before the portal check sees the portal gone: the failed lookup takes the
                // connector offline, and the call is queued when it is answered.
                string early = Ring("101", numbers[5]);
                Phone("answer", "call=" + early);
                Phone("hangup", "call=" + early);
                // earlyRows counts every row queued so far, so the exact comparison below starts
                // after them.
                int earlyRows = WaitFor(Queued, t => t.LastOrDefault() == "3", "the early call queued").Length;
                Assert.DoesNotContain("Не найден пользователь с телефоном 101", Log().Substring(mark));
                // The order of these steps fixes the order of the queued rows. Call a rings until
                // after the others, and the call begun before the outage ends last.
                string a = (string)Phone("dial", "line=102&to=9" + numbers[0])["callId"];
                string b = (string)Phone("dial", "line=101&to=9" + numbers[1])["callId"];
                Phone("answer", "call=" + b);
                Phone("hangup", "call=" + b);
                string incoming = Ring("101", numbers[3]);
                Phone("answer", "call=" + incoming);
                Phone("hangup", "call=" + incoming);
                Phone("hangup", "call=" + Ring("105", numbers[4]));
                Phone("hangup", "call=" + a);
                Phone("hangup", "call=" + started);
                // Ten rows are expected after the early ones. The wait is on their count, and then
                // the exact sequence is compared once.
                string[] queued = { "2", "2", "3", "1", "1", "3", "1", "3", "3", "3" };
                WaitFor(() => Queued().Skip(earlyRows).ToArray(), t => t.Length == queued.Length, "the queued rows");
                Assert.Equal(queued, Queued().Skip(earlyRows));
                // The mark moves to the end of the outage, so the later log check sees only lines
                // written during the replay.
                mark = Log().Length;
            }
            finally
            {
                // This sits in a finally so that the portal comes back even when the outage part
                // fails, because later tests need it.
                PortalReachable(true);
            }

            // All are finished: the call registered before the outage from its Finish row alone, and
            // the two answered on line 101 each, though they share the line's number.
            foreach (string number in numbers.Take(4).Append(numbers[5]))
                Finished((string)PortalCall(number)["CALL_ID"]);
            // The replay empties NotSendedCalls; the table is polled until no row is left.
            WaitFor(() => Db("SELECT id FROM NotSendedCalls").Count, n => n == 0, "the queue emptied");
            WaitForLog(mark, "Пользователь с телефоном 105 не найден");
            // Assert.Single shows that each call was replayed only once. The answered call is
            // registered once, and the call registered before the outage is not registered again.
            Assert.Single(PortalState()["calls"], c => (string)c["PHONE_NUMBER"] == numbers[3]);
            Assert.Single(PortalState()["calls"], c => (string)c["PHONE_NUMBER"] == numbers[2]);
            Assert.DoesNotContain(PortalState()["calls"], c => (string)c["PHONE_NUMBER"] == numbers[4]);

            // A call made after the queue has emptied is registered and finished as usual.
            string after = NewNumber();
            Phone("hangup", "call=" + Ring("101", after));
            Finished((string)PortalCall(after)["CALL_ID"]);
        }
    }
}
