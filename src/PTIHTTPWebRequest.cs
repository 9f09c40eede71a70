/*
 * Builds and sends one outgoing HTTP request through HttpWebRequest. Callers set URL, method, user
 * agent, content type, headers and body through the constructors and properties, and queue query
 * values, form fields and cookies with the Add methods. They then call GetResponse, which
 * assembles the URL and body, applies TLS settings, sends the request and returns the response
 * text. The last successful HttpWebResponse stays reachable through Response. GetResponse encodes
 * values through HttpContext.Current, so it needs a live ASP.NET request.
 */
using System;
using System.Net;
using System.Web;
using System.Collections.Specialized;
using System.IO;

namespace WPMobileProxy
{
  public class PTIHTTPWebRequest
  {
    /// <summary>
    /// When this is blank, each cookie is scoped to the request URI's host instead.
    /// </summary>
    public string CookieDomain = "";

    /// <summary>
    /// Extra request headers that GetResponse copies onto the HttpWebRequest; the setter replaces
    /// the whole collection.
    /// </summary>
    NameValueCollection FHeaders = new NameValueCollection();

    private NameValueCollection oFormFields;
    private NameValueCollection oQuerystringFields;
    private NameValueCollection oCookies;
    private String strMethod;
    String strUserAgent;
    String strURL;
    String strContentType;
    String strContent;
    string FClientCertLinkTableName = "";
    int FClientCertLinkTableKey = 0;

    /// <summary>
    /// GetResponse reads this: 1 selects SSL 3.0, and every other value selects TLS 1.0 through
    /// 1.2.
    /// </summary>
    int FSecurityProtocol = 0;

    /// <summary>
    /// Assigned only when GetResponse gets a success response; it stays null before the first such
    /// call.
    /// </summary>
    HttpWebResponse FResponse;

    /// <summary>
    /// Defaults are GET, form-urlencoded content and an empty URL, which must be set before
    /// GetResponse.
    /// </summary>
    public PTIHTTPWebRequest()
    {
      strURL = "";
      strMethod = "GET";
      strUserAgent = "Contoso Software (Workplace)";
      strContentType = "application/x-www-form-urlencoded";
      strContent = "";
      oFormFields = new NameValueCollection();
      oCookies = new NameValueCollection();
      oQuerystringFields = new NameValueCollection();
    }

    public PTIHTTPWebRequest(String AURL, String AMethod)
    {
      strURL = AURL;
      strMethod = AMethod;
      strUserAgent = "Contoso Software (Workplace)";
      strContentType = "application/x-www-form-urlencoded";
      strContent = "";
      oFormFields = new NameValueCollection();
      oCookies = new NameValueCollection();
      oQuerystringFields = new NameValueCollection();
    }

    public PTIHTTPWebRequest(String AURL, String AMethod, String AUserAgent)
    {
      strURL = AURL;
      strMethod = AMethod;
      strUserAgent = AUserAgent;
      strContentType = "application/x-www-form-urlencoded";
      strContent = "";
      oFormFields = new NameValueCollection();
      oCookies = new NameValueCollection();
      oQuerystringFields = new NameValueCollection();
    }

    public PTIHTTPWebRequest(String AURL, String AMethod, String AUserAgent, String AContentType)
    {
      strURL = AURL;
      strMethod = AMethod;
      strUserAgent = AUserAgent;
      strContentType = AContentType;
      strContent = "";
      oFormFields = new NameValueCollection();
      oCookies = new NameValueCollection();
      oQuerystringFields = new NameValueCollection();
    }

    public HttpWebResponse Response
    {
      get
      {
        return FResponse;
      }
    }

    public NameValueCollection Headers
    {
      get
      {
        return FHeaders;
      }
      set
      {
        FHeaders = value;
      }
    }

    public int SecurityProtocol
    {
      get
      {
        return FSecurityProtocol;
      }
      set
      {
        FSecurityProtocol = value;
      }
    }

    public String URL
    {
      get
      {
        return strURL;
      }
      set
      {
        strURL = value;
      }
    }

    public String Method
    {
      get
      {
        return strMethod;
      }
      set
      {
        strMethod = value;
      }
    }

    public String UserAgent
    {
      get
      {
        return strUserAgent;
      }
      set
      {
        strUserAgent = value;
      }
    }

    public String ContentType
    {
      get
      {
        return strContentType;
      }
      set
      {
        strContentType = value;
      }
    }

    public String Content
    {
      get
      {
        return strContent;
      }
      set
      {
        strContent = value;
      }
    }

    public string ClientCertLinkTableName
    {
      get
      {
        return FClientCertLinkTableName;
      }
      set
      {
        FClientCertLinkTableName = value;
      }
    }

    public int ClientCertLinkTableKey
    {
      get
      {
        return FClientCertLinkTableKey;

      }
      set
      {
        FClientCertLinkTableKey = value;
      }
    }

    /// <summary>
    /// NameValueCollection joins repeated names: adding a twice with 1 and 2 sends the single pair
    /// a=1%2c2.
    /// </summary>
    public void AddFormField(String AFieldName, String AValue)
    {
      this.oFormFields.Add(AFieldName, AValue);
    }

    public void AddQuerystringValue(String AFieldName, String AValue)
    {
      this.oQuerystringFields.Add(AFieldName, AValue);
    }

    /// <summary>
    /// The cookie domain is decided later in GetResponse, from CookieDomain or from the host.
    /// </summary>
    public void AddCookie(String AName, String AValue)
    {
      this.oCookies.Add(AName, AValue);
    }

    /// <summary>
    /// Installed as the process-wide validation callback; it accepts a server certificate only when
    /// the platform reports no policy errors.
    /// </summary>
    public static bool ValidateServerCertificate(
          object sender,
          System.Security.Cryptography.X509Certificates.X509Certificate certificate,
          System.Security.Cryptography.X509Certificates.X509Chain chain,
          System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
      return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
    }

    public String GetResponse(bool ADoNotReadResponseAsString)
    {
      string xresult = "";
      string xqs = "";
      // Values are URL-encoded but keys are not, so keys must already be URL-safe; for example,
      // q=a b and p=1 give q=a+b&p=1.
      for (int i = 0; i < oQuerystringFields.Count; i++)
      {
        if (xqs.Length > 0) xqs += "&";
        xqs += oQuerystringFields.Keys[i] + "=" + HttpContext.Current.Server.UrlEncode(oQuerystringFields[i]);
      }
      // Joins with & when URL already has a query; with no fields it still appends a bare ? or &.
      string RequestURL = URL + (URL.IndexOf("?") >= 0 ? "&" : "?") + xqs;

      // ServicePointManager settings are process-wide, so each call resets them for every other
      // outgoing request in the application.
      System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
      switch (SecurityProtocol)
      {
        case 1:
          System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3;
          break;
        case 2:
          System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                  | SecurityProtocolType.Tls11
                  | SecurityProtocolType.Tls12;
          break;
        default:
          System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
         | SecurityProtocolType.Tls11
         | SecurityProtocolType.Tls12;
          break;
      }

      HttpWebRequest xRequest = (HttpWebRequest)System.Net.WebRequest.Create(RequestURL);

      xRequest.Method = strMethod;
        xRequest.KeepAlive = true;
        xRequest.UserAgent = UserAgent;
        xRequest.Accept = "*/*";

        // Sends the current security context's credentials when the server challenges for them.
        xRequest.UseDefaultCredentials = true;

        if (oCookies.Count > 0)
      {
         CookieContainer myContainer = new CookieContainer();
        for (int i = 0; i < oCookies.Count; i++)
        {
          Cookie myCookie = new Cookie(oCookies.Keys[i], oCookies[i]);
          myCookie.Domain = CookieDomain.Length > 0 ? CookieDomain : xRequest.RequestUri.Host;
          myContainer.Add(myCookie);
    }
        xRequest.CookieContainer = myContainer;
      }

        if (FHeaders.Count > 0)
      {
          // WebHeaderCollection throws ArgumentException for restricted names such as User-Agent
          // or Content-Type, which must go through the dedicated properties instead.
          xRequest.Headers.Add(FHeaders);
      }

      // The comparison is case-sensitive, so only exactly POST gets a body; Content comes first
      // and the encoded form fields follow with no separator between them.
      if (Method == "POST")
      {


        string xkvpData = "";
        for (int i = 0; i < oFormFields.Count; i++)
        {
          if (xkvpData.Length > 0) xkvpData += "&";
          xkvpData += oFormFields.Keys[i] + "=" + HttpContext.Current.Server.UrlEncode(oFormFields[i]);
        }
        xRequest.ContentType = ContentType;
        // StreamWriter writes UTF-8 without a byte order mark; closing it ends the request body
        // before GetResponse.
        var xStream = new StreamWriter(xRequest.GetRequestStream());
        xStream.Write(this.Content + xkvpData);
        xStream.Close();

      }

      try
      {

        FResponse = (HttpWebResponse)xRequest.GetResponse();
        // With the flag set, nothing is read and an empty string is returned; the caller then
        // reads the body through Response.
        if (!ADoNotReadResponseAsString)
        {
          using (Stream xResponseStream = this.FResponse.GetResponseStream())
          using (StreamReader sReader = new StreamReader(xResponseStream))
          {
            xresult = sReader.ReadToEnd();
            sReader.Close();
          }
        }
      }
      catch (WebException we)
      {
        // Error statuses such as 404 arrive as a WebException; their body is returned like a
        // normal result regardless of the flag, and Response keeps its earlier value. Failures
        // with no response, such as DNS errors or timeouts, are rethrown.
        if (we.Response == null) throw;
        using (Stream getStream = we.Response.GetResponseStream())
        using (StreamReader sReader = new StreamReader(getStream))
        {
          xresult = sReader.ReadToEnd();

        }
      }



      return xresult;


    }

  }
}
