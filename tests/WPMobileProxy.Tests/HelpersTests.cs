/*
 * Exercises two of the program's helpers inside the test process. PTIHTTPWebRequest sends GET and
 * POST requests to the started program's pages and back-office service, which is why its class
 * joins the "Server" collection. The PELDELINEncryption tests need no server: they check that
 * text, bytes and files encrypt and decrypt back, that the bulk class gives the same cipher text,
 * and that a wrong password fails.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Xunit;

namespace WPMobileProxy.Tests
{
    [Collection("Server")]
    public class PTIHTTPWebRequestTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this context is set afresh before every
        /// request.
        /// </summary>
        public PTIHTTPWebRequestTests()
        {
            // GetResponse URL-encodes through the current page's context.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(new StringWriter()));
        }

        [Fact]
        public void GetSendsTheQueryValues()
        {
            PTIHTTPWebRequest lRequest = new PTIHTTPWebRequest(Server.BaseUrl + "WPMobileProxy/Download.aspx", "GET");
            lRequest.AddQuerystringValue("PELDELINCompanyKey", "2");
            lRequest.AddQuerystringValue("Value", "contract.txt");
            lRequest.AddQuerystringValue("ContentType", "text/plain");
            // The space and ampersand must come back whole in the header, so the value is encoded
            // on the way out; an unencoded & would split it into two query values.
            lRequest.AddQuerystringValue("FileName", "my contract & co.txt");
            // GetResponse returns the body as text, here the stored attachment's content.
            Assert.Equal("contract of Fabrikam\n", lRequest.GetResponse(false));
            Assert.Equal("attachment;filename=\"my contract & co.txt\"", lRequest.Response.Headers["content-disposition"]);
            // The default protocol setting leaves SSL 3 off.
            Assert.Equal((SecurityProtocolType)0, ServicePointManager.SecurityProtocol & SecurityProtocolType.Ssl3);
        }

        [Fact]
        public void GetSendsTheCookiesWithoutACookieDomain()
        {
            PTIHTTPWebRequest lRequest = new PTIHTTPWebRequest(Server.BaseUrl + "WPMobileProxy/LoginSuccess.aspx", "GET");
            lRequest.AddCookie("First", "one");
            // The cookie is added without a domain and still reaches LoginSuccess.aspx, which
            // echoes the request's cookies as JSON.
            Assert.Contains("{\"Name\":\"First\",\"Value\":\"one\"", lRequest.GetResponse(false));
        }

        [Fact]
        public void ANetworkFailureThrowsItsWebException()
        {
            // The connection to port 1 is expected to fail, and GetResponse lets the WebException
            // through instead of returning text.
            PTIHTTPWebRequest lRequest = new PTIHTTPWebRequest("http://127.0.0.1:1/", "GET");
            Assert.Equal(WebExceptionStatus.ConnectFailure, Assert.Throws<WebException>(() => lRequest.GetResponse(false)).Status);
        }

        [Fact]
        public void PostSendsTheFormFields()
        {
            PTIHTTPWebRequest lRequest = new PTIHTTPWebRequest(Server.BaseUrl + "BackOffice/OTG/OTGMain.asmx/GetAttachment", "POST");
            lRequest.AddFormField("APELDELINCompanyKey", "2");
            lRequest.AddFormField("AValue", "contract.txt");
            // GetAttachment answers XML with the file's bytes as base64 between tags, so matching
            // on ">...<" checks the whole encoded content.
            Assert.Contains(">" + Convert.ToBase64String(Encoding.ASCII.GetBytes("contract of Fabrikam\n")) + "<", lRequest.GetResponse(false));
        }
    }

    public class PELDELINEncryptionTests
    {
        [Fact]
        public void DecryptGivesBackWhatEncryptGave()
        {
            // The € and ë are non-ASCII, so the round trip shows that the text encoding keeps
            // them.
            string lClear = "Expense report: 42,00 € for Zoë";
            string lCipher = PELDELINEncryption.Encrypt(lClear, "pass phrase");
            Assert.NotEqual(lClear, lCipher);
            Assert.Equal(lClear, PELDELINEncryption.Decrypt(lCipher, "pass phrase"));
            Assert.Equal(lClear, PELDELINEncryption.Decrypt(PELDELINEncryption.Encrypt(lClear)));
            // Without a password, the key comes from the EncryptionPassword setting (App.config).
            Assert.Equal(PELDELINEncryption.Encrypt(lClear, "test pass phrase"), PELDELINEncryption.Encrypt(lClear));

            byte[] lBytes = { 0, 1, 2, 250, 251, 252, 253, 254, 255 };
            // Values up to 255 check that the byte overloads keep every byte value through the
            // round trip.
            Assert.Equal(lBytes, PELDELINEncryption.Decrypt(PELDELINEncryption.Encrypt(lBytes, "pass phrase"), "pass phrase"));

            string lFile = Path.GetTempFileName();
            try
            {
                // The padded file checks file-to-file encryption on content much longer than the
                // short strings above.
                File.WriteAllText(lFile, lClear + new string('x', 10000));
                PELDELINEncryption.Encrypt(lFile, lFile + ".enc", "pass phrase");
                PELDELINEncryption.Decrypt(lFile + ".enc", lFile + ".dec", "pass phrase");
                Assert.NotEqual(File.ReadAllBytes(lFile), File.ReadAllBytes(lFile + ".enc"));
                Assert.Equal(File.ReadAllBytes(lFile), File.ReadAllBytes(lFile + ".dec"));
            }
            finally
            {
                File.Delete(lFile);
                File.Delete(lFile + ".enc");
                File.Delete(lFile + ".dec");
            }

            // The two classes agree for the same password.
            PELDELINEncryptionBulk lBulk = new PELDELINEncryptionBulk("pass phrase");
            // Equal cipher texts for the same input and password mean the encryption gives the
            // same output on every call.
            Assert.Equal(lCipher, lBulk.Encrypt(lClear));
            Assert.Equal(lClear, lBulk.Decrypt(lCipher));

            // A wrong password does not give the clear text back.
            string lWrong;
            // A wrong key may throw on padding or yield garbled text; either way the result must
            // differ from the clear text.
            try
            {
                lWrong = PELDELINEncryption.Decrypt(lCipher, "other phrase");
            }
            catch (CryptographicException)
            {
                lWrong = null;
            }
            Assert.NotEqual(lClear, lWrong);
        }
    }
}
