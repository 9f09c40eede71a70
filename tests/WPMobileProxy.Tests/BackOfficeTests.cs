/*
 * Runs the proxy's back-office calls end to end against the program started by the shared Server
 * fixture, posting JSON to Security.asmx and checking the returned "d" member. Most tests run
 * under Forms authentication. The SSO test switches the back office's Web.config through
 * Server.WithAuthenticationMethod, which writes Forms back afterwards even when the test fails.
 * Rows flattens returned value arrays into "a|b|c" strings so that whole result sets compare as
 * one array. The Download test compares the served bytes with the files kept in the back office's
 * attachment folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WPMobileProxy.Tests
{
    /// <summary>
    /// Joining the "Server" collection makes xUnit inject the one shared Server, so every class in
    /// it talks to the same started program and their tests do not run in parallel.
    /// </summary>
    [Collection("Server")]
    public class BackOfficeTests
    {
        private readonly Server FServer;

        public BackOfficeTests(Server AServer)
        {
            FServer = AServer;
        }

        /// <summary>
        /// Each JSON array of strings as one "a|b|c" line.
        /// </summary>
        public static string[] Rows(IEnumerable<JToken> AArrays)
        {
            // A JSON null element casts to a null string, which string.Join writes as empty, so
            // ["a", null] gives "a|".
            return AArrays.Select(AArray => string.Join("|", AArray.Select(AValue => (string)AValue))).ToArray();
        }

        [Fact]
        public void GetAuthenticationMethodGivesTheBackOfficeSetting()
        {
            // Forms is what the back office's Web.config holds outside WithAuthenticationMethod,
            // which always writes Forms back.
            Assert.Equal("Forms", (string)Server.Call("GetAuthenticationMethod", new { })["success"]);
        }

        [Fact]
        public void SignOutWithoutSSOLeavesTheRequestCookiesAlone()
        {
            CookieContainer lCookies = new CookieContainer();
            lCookies.Add(new Cookie("Session", "abc", "/", "127.0.0.1"));
            using (HttpWebResponse lResponse = Server.Post("SignOut", new { }, lCookies))
            {
                Assert.DoesNotContain("Session=", lResponse.Headers["Set-Cookie"] ?? "");
                JToken lResult = JObject.Parse(Server.ReadText(lResponse))["d"];
                Assert.Equal("success", (string)lResult["success"]);
                // Without SSO no sign-out URL is built, so signoutip is absent from the result.
                Assert.Null(lResult["signoutip"]);
            }
        }

        [Fact]
        public void BackOfficeOnSSO()
        {
            Server.WithAuthenticationMethod("SSO", () =>
            {
                // SignOut: the two WS-Federation sign-out URLs from Web.config, and the session cookie expired.
                using (HttpWebResponse lResponse = Server.Post("SignOut", new { }, new CookieContainer()))
                {
                    // "FedAuth=;" is the emptied session cookie that the sign-out writes with a
                    // past expiry.
                    Assert.Contains("FedAuth=;", lResponse.Headers["Set-Cookie"]);
                    JToken lResult = JObject.Parse(Server.ReadText(lResponse))["d"];
                    // Both URLs end with the reply and realm parameters from Web.config,
                    // percent-encoded; lower-casing both sides makes the comparison ignore the
                    // case of the hex escapes, so %3A and %3a match.
                    string lReplyAndRealm = "&wreply=" + Uri.EscapeDataString("http://127.0.0.1:8080/WPMobileProxy/LoginSuccess.aspx").ToLowerInvariant()
                        + "&wtrealm=" + Uri.EscapeDataString("http://127.0.0.1:8080/WPMobileProxy/").ToLowerInvariant();
                    // The issuer has no query of its own, so wa follows a "?": wsignout1.0 for the
                    // identity provider's sign-out and wsignoutcleanup1.0 for the application's
                    // clean-up.
                    Assert.Equal("https://sts.example.com/adfs/ls/?wa=wsignout1.0" + lReplyAndRealm, ((string)lResult["signoutip"]).ToLowerInvariant());
                    Assert.Equal("https://sts.example.com/adfs/ls/?wa=wsignoutcleanup1.0" + lReplyAndRealm, ((string)lResult["signoutappsso"]).ToLowerInvariant());
                }

                // Synchronize without a password: the login commands, pointing at LoginSuccess.aspx.
                JToken lCommands = Server.Call("Synchronize", SynchronizeTests.Request("0", "alice", ""));
                Assert.Equal("Index_GoToConnect();", (string)lCommands[0]["Command"]);
                Assert.Equal("setCookieDomain('127.0.0.1');", (string)lCommands[1]["Command"]);
                Assert.Contains("peldelinLogin('http://127.0.0.1:8080/WPMobileProxy/LoginSuccess.aspx'", (string)lCommands[2]["Command"]);
                // Exactly three commands: nothing else, such as SQL, follows the login commands
                // when the password is empty.
                Assert.Equal(3, lCommands.Count());
            });
        }

        [Fact]
        public void SynchronizeConfirmReachesTheBackOffice()
        {
            // A fresh GUID makes the printed confirmation line unique in the shared output, so a
            // line from another test cannot satisfy the check.
            string lID = Guid.NewGuid().ToString();
            // SynchronizeConfirm returns nothing, which the "d" member carries as null; its effect
            // shows only in what the program prints.
            Assert.Equal(JTokenType.Null, Server.Call("SynchronizeConfirm", new { AVersion = "15.1.3", ADevice = "device-7", AConfirmationID = lID }).Type);
            Assert.Contains("device device-7, confirmation " + lID, FServer.Output);
        }

        [Fact]
        public void SearchGivesNamesCaptionsAndTheMatchingRows()
        {
            // "tRAv" matches only the Category value Travel, so the search ignores case and looks
            // beyond the ID column; the first two entries are the field names and captions, then
            // the matching rows.
            JToken lResult = Server.Call("Search", new
            {
                AVersion = "15.1.3", ADevice = "device-1", AUserName = "alice", APassword = "secret", ATableSchemaVersion = "3",
                AConnectionServerID = "OTG-LOCAL-01", AZoomID = "EXPType", ASearchValue = "tRAv", AInboundRecord = "{\"PELDELINCompanyKey\":\"1\"}"
            });
            Assert.Equal(new[] { "TypeID|Description|Category", "Type|Description|Category", "AIR|Air fare|Travel", "HOTEL|Hotel night|Travel" }, Rows(lResult.Select(AEntry => AEntry["Values"])));
        }

        [Fact]
        public void ApprovalSyncGivesTheCommandsWithTheirValues()
        {
            JToken lResult = Server.Call("ApprovalSync", new
            {
                AVersion = "15.1.3", ADevice = "device-1", AUserName = "alice", APassword = "secret", ATableSchemaVersion = "3",
                AConnectionServerID = "OTG-LOCAL-01", ACompanyDB = "CONTOSO", AType = "RQ", AKey = "55", ARQName = "REQ-55",
                AInboundData = new { Lines = new[] { new { LineKey = "10", Status = "Approved" }, new { LineKey = "11", Status = "Rejected" } } }
            });
            Assert.Equal("DELETE FROM WMApproval WHERE Type = ? AND ApprovalKey = ?", (string)lResult[0]["Command"]);
            Assert.Equal(new[] { "RQ|55" }, Rows(lResult[0]["Values"]));
            Assert.Equal(new[] { "RQ|55|REQ-55|10|Approved", "RQ|55|REQ-55|11|Rejected" }, Rows(lResult[1]["Values"]));
        }

        [Fact]
        public void DownloadGivesTheAttachment()
        {
            // The expected bytes come from the stored file for company key 2, so the check shows a
            // byte-for-byte pass-through.
            byte[] lStored = File.ReadAllBytes(Path.Combine(Server.Root, "stubs", "BackOffice", "App_Data", "Attachments", "2", "contract.txt"));
            using (HttpWebResponse lResponse = Server.Get("WPMobileProxy/Download.aspx?PELDELINCompanyKey=2&Value=contract.txt&ContentType=text/plain&FileName=contract.txt", null))
            {
                Assert.Equal("text/plain", lResponse.ContentType);
                Assert.Equal("attachment;filename=\"contract.txt\"", lResponse.Headers["content-disposition"]);
                // ReadBytes(1000) reads at most 1000 bytes, so this comparison holds only for
                // files no larger than that.
                Assert.Equal(lStored, new BinaryReader(lResponse.GetResponseStream()).ReadBytes(1000));
            }
            lStored = File.ReadAllBytes(Path.Combine(Server.Root, "stubs", "BackOffice", "App_Data", "Attachments", "1", "receipt1.jpg"));
            // Without ContentType and FileName the answer is still image/jpeg, taken from the .jpg
            // name, and no content-disposition header is sent.
            using (HttpWebResponse lResponse = Server.Get("WPMobileProxy/Download.aspx?PELDELINCompanyKey=1&Value=receipt1.jpg", null))
            {
                Assert.Equal("image/jpeg", lResponse.ContentType);
                Assert.Null(lResponse.Headers["content-disposition"]);
                Assert.Equal(lStored, new BinaryReader(lResponse.GetResponseStream()).ReadBytes(1000));
            }
        }
    }
}
