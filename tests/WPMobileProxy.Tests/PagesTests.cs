/*
 * Requests two proxy pages on the shared running program: LoginSuccess.aspx with no signed-in
 * user, which must report failure and echo every request cookie, and the NavigateWP call for an
 * ordinary device, which must return null.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WPMobileProxy.Tests
{
    [Collection("Server")]
    public class PagesTests
    {
        [Fact]
        public void LoginSuccessAnswersFailedWhenAnonymousWithEachCookie()
        {
            CookieContainer lCookies = new CookieContainer();
            lCookies.Add(new Cookie("First", "one", "/", "127.0.0.1"));
            lCookies.Add(new Cookie("Second", "two", "/", "127.0.0.1"));
            JObject lJson = JObject.Parse(Server.ReadText(Server.Get("WPMobileProxy/LoginSuccess.aspx", lCookies)));
            Assert.Equal("failed", (string)lJson["LoginStatus"]);
            // The filter finds each cookie by name, so the order of the echoed array does not
            // matter.
            Assert.Equal("one", (string)lJson.SelectToken("Cookies[?(@.Name=='First')].Value"));
            Assert.Equal("two", (string)lJson.SelectToken("Cookies[?(@.Name=='Second')].Value"));
        }

        [Fact]
        public void NavigateWPAnswersForAnOrdinaryDevice()
        {
            JToken lResult = Server.Call("NavigateWP", new { AWPURL = "http://127.0.0.1/", ADevice = "device-1", AUserName = "alice" });
            Assert.Equal(JTokenType.Null, lResult.Type);
        }
    }
}
