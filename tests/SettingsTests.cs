/*
 * Covers install, the settings page and each settings form, posting as the portal would and
 * checking the `settings` tables, the portal's bindings and the exchange's line state. Each form
 * test saves values, then calls its Refresh endpoint to check that the stored values are shown.
 * Shared settings such as lead flags, number rules, tokens and the recording flag are reset to
 * defaults at the end of the tests that change them.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brimero.Tests.Harness;

namespace Brimero.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Escapes `part` so that it is counted as literal text, not as a pattern.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void InstallStoresTheTokensAndRedirectsToTheApplication()
        {
            var response = Post("/Install", "AUTH_ID", AdminToken, "AUTH_EXPIRES", "3600", "REFRESH_ID", "refresh-1");
            try
            {
                Assert.Equal(302, (int)response.StatusCode);
                Assert.Equal(App, response.Headers.Location.OriginalString);
                var row = Db("SELECT * FROM accessTokenInfo").Single();
                Assert.Equal(AdminToken, row["accessTokenInfo"]);
                Assert.Equal("refresh-1", row["refreshTokenInfo"]);
                // The stored expiry is the posted lifetime minus 600 seconds. For `AUTH_EXPIRES`
                // 3600 that is 3000 seconds from now. The range allows up to 60 seconds between
                // the app storing it and this line computing it.
                long expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600 - 600;
                Assert.InRange(long.Parse(row["accessTokenExpireDate"]), expires - 60, expires);

                // Tokens that are not a portal administrator's are refused and leave the stored ones.
                foreach (string token in new[] { "token-gleb", "made-up" })
                    Assert.NotEqual(302, (int)Post("/Install", "AUTH_ID", token, "AUTH_EXPIRES", "3600", "REFRESH_ID", "refresh-" + token).StatusCode);
                // The refused installs must leave the first refresh token in place.
                Assert.Equal("refresh-1", Db("SELECT refreshTokenInfo FROM accessTokenInfo").Single()["refreshTokenInfo"]);
            }
            finally
            {
                // Reinstalls so that later tests have valid admin tokens again.
                Install();
            }
        }

        [Fact]
        public void AdminOpensTheSettingsPageAndTheHandlerIsBound()
        {
            // Sets up a stale state: the placement is unbound and a foreign handler is bound, so
            // the test can check that opening the page repairs both.
            SaveLeadFlags(ddiInCallCard: true);
            PortalRest("placement.unbind.json", "PLACEMENT=CALL_CARD");
            PortalRest("event.bind.json", "event=ONEXTERNALCALLSTART&handler=http://old.example/handler");
            Assert.Equal("True", PostText("/Home/SaveLines", LineFields("101", "101", "102", "102")));

            string page = PostText("/", "AUTH_ID", AdminToken, "AUTH_EXPIRES", "3600", "REFRESH_ID", "refresh-2");

            JObject portal = PortalState();
            var handlers = portal["events"].Where(e => (string)e["event"] == "ONEXTERNALCALLSTART").Select(e => (string)e["handler"]);
            // Only the application's own handler may remain for `ONEXTERNALCALLSTART`, so the
            // foreign one must be removed.
            Assert.Equal(new[] { App + "/handler" }, handlers);
            Assert.Equal(App + "/CallCard", (string)portal["placements"].Single(p => (string)p["placement"] == "CALL_CARD")["handler"]);
            // Opening the page also stores the refresh token posted with it.
            Assert.Equal("refresh-2", Db("SELECT refreshTokenInfo FROM accessTokenInfo").Single()["refreshTokenInfo"]);
            foreach (string section in new[] { "leadParams", "numberParams", "lines", "redirectLines", "record", "recordLines", "sqlQuery" })
                Assert.Contains("<section id=\"" + section + "\"", page);
            Assert.Contains("name=\"WebLineModel[1].Number\" value=\"102\"", page);
            Assert.Contains(">CO02</td>", page);
            Assert.Contains("<script src=\"/Scripts/settings.js\"></script>", page);
            Assert.Contains("<body data-auth=\"" + AdminToken + "\">", page);
            // Resets the lead flags to their defaults.
            SaveLeadFlags();
        }

        [Fact]
        public void OthersSeeOnlyTheNotice()
        {
            // Covers a token that is not an administrator's and a request with no token.
            foreach (string page in new[] { PostText("/", "AUTH_ID", "token-boris"), PostText("/") })
            {
                Assert.Contains("id=\"notice\"", page);
                Assert.DoesNotContain("<section", page);
            }
        }

        [Fact]
        public void LeadFlagsAreStoredAndTheDdiFieldAndPlacementFollowThem()
        {
            Install();
            // Saved twice so that the `Single` checks below prove the DDI field and the placement
            // are not created again.
            SaveLeadFlags(incoming: false, outgoing: true, ddiInLead: true, ddiInCallCard: true, keepCardOpen: true);
            SaveLeadFlags(incoming: false, outgoing: true, ddiInLead: true, ddiInCallCard: true, keepCardOpen: true);

            JObject portal = PortalState();
            Assert.Single(portal["userfields"].Where(f => (string)f["XML_ID"] == "DDI"));
            Assert.Single(portal["placements"].Where(p => (string)p["placement"] == "CALL_CARD"));
            var row = Db("SELECT * FROM settings").Single();
            // The expected order matches the listed columns: incoming, outgoing, DDI in lead, DDI
            // in card, close card.
            Assert.Equal(new[] { "0", "1", "1", "1", "1" }, new[] { row["leadWithIncomingCalls"], row["leadWithOutgoingCalls"], row["ddiInLead"], row["ddiInCallCard"], row["needCloseCallCard"] });

            SaveLeadFlags();
            // Turning the flags back off removes the `CALL_CARD` placement.
            Assert.Empty(PortalState()["placements"].Where(p => (string)p["placement"] == "CALL_CARD"));
        }

        [Fact]
        public void NumberRulesAreAddedSavedAndShown()
        {
            string[] rule = { "ButtonType", "insertBtn", "ExternalLineDigit", "8", "InnerPhoneLength", "4", "PhoneReplacingRules.index", "0",
                "PhoneReplacingRules[0].Start", "8", "PhoneReplacingRules[0].Min", "11", "PhoneReplacingRules[0].Replace", "7", "PhoneReplacingRules[0].ExternalLine", "True" };
            // "insertBtn" returns the form with a new rule row added, so one posted rule yields
            // two rows.
            var answer = JObject.Parse(PostText("/Home/SaveNumberParams", rule));
            Assert.Equal(2, Count((string)answer["HTML"], "<tr class=\"rule\">"));
            Assert.Contains("name=\"PhoneReplacingRules[0].Replace\" value=\"7\"", (string)answer["HTML"]);

            SaveNumbers("8", "4", "8", "11", "7", "True");
            string shown = PostText("/Home/RefreshNumberParams");
            Assert.Contains("name=\"ExternalLineDigit\" value=\"8\"", shown);
            Assert.Contains("name=\"InnerPhoneLength\" value=\"4\"", shown);
            Assert.Contains("name=\"PhoneReplacingRules[0].Min\" value=\"11\"", shown);
            Assert.Contains("<option value=\"True\" selected>", shown);
            Assert.Equal("4", Db("SELECT innerPhoneLength FROM settings").Single()["innerPhoneLength"]);
            // Restores the number settings.
            SaveNumbers("9", "3");
        }

        [Fact]
        public void SavedLinesAreOpenedOnTheExchangeAndShown()
        {
            Assert.Equal("True", PostText("/Home/SaveLines", LineFields("101", "101", "105", "105")));

            var open = ExchangeState()["lines"].Where(l => (bool)l["open"]).Select(l => (string)l["name"]);
            Assert.Contains("105", open);
            Assert.DoesNotContain("102", open);
            // Only the two posted lines are kept, in id order.
            Assert.Equal(new[] { "101", "105" }, Db("SELECT number FROM lines ORDER BY id").Select(r => r["number"]));
            Assert.Contains("name=\"WebLineModel[4].Number\" value=\"105\"", PostText("/Home/RefreshLines"));
        }

        [Fact]
        public void RedirectLinesAreOpenedInAcdModeAndShown()
        {
            Assert.Equal("True", PostText("/Home/SaveRedirectLines", "NeedRedirect", "true", "NeedRedirect", "false", "WebRedirectLineModel.index", "2",
                "WebRedirectLineModel[2].Name", "103", "WebRedirectLineModel[2].NeedRedirect", "true", "WebRedirectLineModel[2].NeedRedirect", "false",
                "WebRedirectLineModel.index", "3", "WebRedirectLineModel[3].Name", "104", "WebRedirectLineModel[3].NeedRedirect", "false"));

            JToken line = ExchangeState()["lines"].Single(l => (string)l["name"] == "103");
            Assert.True((bool)line["open"] && (bool)line["acd"]);
            Assert.Equal(20, (int)line["acdTime"]);
            Assert.Equal(new[] { "103" }, Db("SELECT id FROM redirectLines").Select(r => r["id"]));
            Assert.Equal("1", Db("SELECT needRedirect FROM settings").Single()["needRedirect"]);
            string shown = PostText("/Home/RefreshRedirectLines");
            Assert.Contains("checked=\"checked\" id=\"WebRedirectLineModel_2__NeedRedirect\"", shown);
            Assert.DoesNotContain("checked=\"checked\" id=\"WebRedirectLineModel_3__NeedRedirect\"", shown);
        }

        [Fact]
        public void TheRecordingFlagIsStoredAndShown()
        {
            // The checked-box pair must store 1.
            PostText("/Home/SaveNeedRecord", "NeedRecord", "true", "NeedRecord", "false");
            try
            {
                Assert.Equal("1", Db("SELECT needRecord FROM settings").Single()["needRecord"]);
                Assert.Contains("checked=\"checked\" data-val=\"true\" data-val-required=\"The NeedRecord field is required.\" id=\"NeedRecord\"", PostText("/Home/RefreshRecord"));
            }
            finally
            {
                PostText("/Home/SaveNeedRecord", "NeedRecord", "false");
            }
            // The `finally` block must have stored 0.
            Assert.Equal("0", Db("SELECT needRecord FROM settings").Single()["needRecord"]);
        }
    }
}
