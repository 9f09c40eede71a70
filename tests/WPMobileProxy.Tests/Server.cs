/*
 * Test fixture that starts the program with "bash start.sh" from the folder holding start.sh,
 * collects its output, and polls LoginSuccess.aspx once a second for up to five minutes until it
 * answers. xUnit shares one instance across the "Server" collection and disposes it afterwards,
 * which sends TERM to the process. Static helpers make the HTTP calls: Get for pages, Post and
 * Call for JSON calls to Security.asmx. WithAuthenticationMethod rewrites the back office's
 * Web.config and polls the back office until it reports the new method.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WPMobileProxy.Tests
{
    /// <summary>
    /// Starts the program through start.sh, waits until it answers, and ends it after the tests.
    /// </summary>
    public class Server : IDisposable
    {
        public const string BaseUrl = "http://127.0.0.1:8080/";
        /// <summary>
        /// Found once, searching upward from the test binaries' folder; every path the tests build
        /// starts here.
        /// </summary>
        public static readonly string Root = FindRoot();
        private readonly Process FProcess;
        /// <summary>
        /// Output and error lines arrive on background threads, so every access to the builder is
        /// locked.
        /// </summary>
        private readonly StringBuilder FOutput = new StringBuilder();

        public Server()
        {
            ProcessStartInfo lStart = new ProcessStartInfo("bash", "start.sh")
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            FProcess = Process.Start(lStart);
            // A null Data marks the end of a stream, and AppendLine then adds just an empty line.
            FProcess.OutputDataReceived += (ASender, AArgs) => { lock (FOutput) FOutput.AppendLine(AArgs.Data); };
            FProcess.ErrorDataReceived += (ASender, AArgs) => { lock (FOutput) FOutput.AppendLine(AArgs.Data); };
            FProcess.BeginOutputReadLine();
            FProcess.BeginErrorReadLine();
            // The deadline bounds the wait for a program that never answers; if the process exits,
            // the wait ends at once.
            DateTime lUntil = DateTime.Now.AddMinutes(5);
            while (true)
            {
                try
                {
                    // GetResponse throws a WebException on an error status as well as on a refused
                    // connection, so the loop ends only on a success status.
                    Get("WPMobileProxy/LoginSuccess.aspx", null).Close();
                    return;
                }
                catch (WebException lError) when (DateTime.Now < lUntil && !FProcess.HasExited)
                {
                    // Closing the error response frees its connection before the next attempt.
                    if (lError.Response != null) lError.Response.Close();
                    Thread.Sleep(1000);
                }
                catch (WebException)
                {
                    // This catch is reached once the deadline has passed or the process has
                    // exited; the process is ended and its output goes into the exception message.
                    Dispose();
                    throw new Exception("start.sh did not answer:\n" + FOutput);
                }
            }
        }

        /// <summary>
        /// What the started program has printed so far.
        /// </summary>
        public string Output
        {
            get { lock (FOutput) return FOutput.ToString(); }
        }

        /// <summary>
        /// Runs AAction with the back office's Web.config set to AMethod, and sets it back to Forms after.
        /// </summary>
        public static void WithAuthenticationMethod(string AMethod, Action AAction)
        {
            string lConfig = Path.Combine(Root, "stubs", "BackOffice", "Web.config");
            try
            {
                WriteAuthenticationMethod(lConfig, AMethod);
                WaitForAuthenticationMethod(AMethod);
                AAction();
            }
            finally
            {
                // The finally writes Forms back even when the action or the wait fails, so later
                // tests see the default.
                WriteAuthenticationMethod(lConfig, "Forms");
                WaitForAuthenticationMethod("Forms");
            }
        }

        /// <summary>
        /// Replaces the file in one step, so the back office never reads it half written.
        /// </summary>
        private static void WriteAuthenticationMethod(string AFileName, string AMethod)
        {
            // Group 1 keeps the attribute name and opening quote, and everything up to the closing
            // quote is replaced, e.g. value="Forms" becomes value="SSO"; a file without that
            // attribute is written back unchanged.
            File.WriteAllText(AFileName + ".new", Regex.Replace(File.ReadAllText(AFileName), "(\"AuthenticationMethod\" value=\")[^\"]*", "${1}" + AMethod));
            // The third argument is null, so File.Replace swaps the new file in and keeps no
            // backup.
            File.Replace(AFileName + ".new", AFileName, null);
        }

        private static void WaitForAuthenticationMethod(string AMethod)
        {
            // The back office restarts on the change, and may lose a call meanwhile: it is asked
            // directly, so that no call of the program's waits on a lost one.
            for (int lTry = 0; ; lTry++)
            {
                try
                {
                    HttpWebRequest lRequest = (HttpWebRequest)WebRequest.Create(BaseUrl + "BackOffice/OTG/OTGMain.asmx/GetAuthenticationMethod");
                    lRequest.Method = "POST";
                    lRequest.ContentLength = 0;
                    lRequest.Timeout = 5000;
                    // The asmx answers XML, so the method name between ">" and "<" is the value,
                    // e.g. ">SSO<".
                    if (ReadText((HttpWebResponse)lRequest.GetResponse()).Contains(">" + AMethod + "<")) return;
                }
                catch (WebException lError) when (lTry < 60)
                {
                    // An unclosed response would hold one of the two connections to the server.
                    if (lError.Response != null) lError.Response.Close();
                }
                // Once lTry reaches 60, either this assertion fails or a WebException passes the
                // filter and propagates, so there are at most 61 requests, 500 ms apart.
                Assert.True(lTry < 60, "the back office did not take " + AMethod);
                Thread.Sleep(500);
            }
        }

        public void Dispose()
        {
            if (!FProcess.HasExited)
            {
                // TERM goes to the bash process started for start.sh, and up to a minute is given
                // for it to exit.
                Process.Start("kill", "-TERM " + FProcess.Id).WaitForExit();
                FProcess.WaitForExit(60000);
            }
        }

        private static string FindRoot()
        {
            DirectoryInfo lDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up the folders until one holds start.sh; if none does, Parent eventually gives
            // null and the loop throws.
            while (!File.Exists(Path.Combine(lDir.FullName, "start.sh")))
            {
                lDir = lDir.Parent;
            }
            return lDir.FullName;
        }

        public static HttpWebResponse Get(string APath, CookieContainer ACookies)
        {
            HttpWebRequest lRequest = (HttpWebRequest)WebRequest.Create(BaseUrl + APath);
            // A null container sends no cookies and keeps none from the response.
            lRequest.CookieContainer = ACookies;
            lRequest.Timeout = 300000;
            return (HttpWebResponse)lRequest.GetResponse();
        }

        public static string ReadText(HttpWebResponse AResponse)
        {
            using (StreamReader lReader = new StreamReader(AResponse.GetResponseStream()))
            {
                return lReader.ReadToEnd();
            }
        }

        /// <summary>
        /// Calls a Security.asmx method as the app does: a JSON POST. Returns the "d" member.
        /// </summary>
        public static JToken Call(string AMethod, object ABody, CookieContainer ACookies = null)
        {
            return JObject.Parse(ReadText(Post(AMethod, ABody, ACookies)))["d"];
        }

        public static HttpWebResponse Post(string AMethod, object ABody, CookieContainer ACookies)
        {
            HttpWebRequest lRequest = (HttpWebRequest)WebRequest.Create(BaseUrl + "WPMobileProxy/Security.asmx/" + AMethod);
            lRequest.Method = "POST";
            lRequest.ContentType = "application/json; charset=utf-8";
            lRequest.CookieContainer = ACookies;
            lRequest.Timeout = 300000;
            // The anonymous object's property names become the JSON member names, which must match
            // the called method's parameter names, e.g. AVersion.
            byte[] lBody = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ABody));
            using (Stream lStream = lRequest.GetRequestStream())
            {
                lStream.Write(lBody, 0, lBody.Length);
            }
            try
            {
                return (HttpWebResponse)lRequest.GetResponse();
            }
            catch (WebException lError) when (lError.Response != null)
            {
                // An error status with a body is rethrown with the server's text so a failing test
                // shows it; a failure with no response, such as a refused connection, propagates
                // unchanged.
                throw new Exception(AMethod + " failed: " + ReadText((HttpWebResponse)lError.Response));
            }
        }
    }

    /// <summary>
    /// Ties the "Server" collection name to the fixture, so one Server is created for all classes
    /// in the collection and disposed after the last.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<Server>
    {
    }
}
