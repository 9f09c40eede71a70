// Stand-in for the WS-Federation sign-in module (System.IdentityModel.Services), which Mono lacks
// and no registry serves. It holds only what Security.SignOut calls, and reads the issuer, realm
// and signOutReply from the application's Web.config, where a deployment keeps them.
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Services.Configuration;
using System.Text;
using System.Web;
using System.Xml;

namespace System.IdentityModel.Services
{
    public static class FederatedAuthentication
    {
        /// <summary>
        /// This stub builds a new FederationConfiguration, reading Web.config again, on every get,
        /// whereas the library's property returns one shared configuration.
        /// </summary>
        public static FederationConfiguration FederationConfiguration
        {
            get { return new FederationConfiguration(); }
        }

        public static WSFederationAuthenticationModule WSFederationAuthenticationModule
        {
            // This stub creates a fresh module that holds only the configured issuer, whereas the
            // library's property returns the module registered in the running application.
            get { return new WSFederationAuthenticationModule { Issuer = FederationConfiguration.WsFederationConfiguration.Issuer }; }
        }

        public static SessionAuthenticationModule SessionAuthenticationModule
        {
            get { return new SessionAuthenticationModule(); }
        }
    }

    public class WSFederationAuthenticationModule
    {
        public string Issuer { get; set; }
    }

    public class SessionAuthenticationModule
    {
        /// <summary>
        /// Ends the federated session: the session cookie is expired on the response.
        /// </summary>
        public void SignOut()
        {
            // This stub expires only the single FedAuth cookie, whereas the library's SignOut
            // deletes the session token through its cookie handler, chunked cookies included.
            HttpCookie lCookie = new HttpCookie("FedAuth", "");
            lCookie.Expires = DateTime.Now.AddYears(-1);
            HttpContext.Current.Response.Cookies.Set(lCookie);
        }
    }

    public class SignOutRequestMessage
    {
        private readonly Uri FBaseUri;
        private readonly string FAction;

        public SignOutRequestMessage(Uri ABaseUri) : this(ABaseUri, "wsignout1.0")
        {
        }

        protected SignOutRequestMessage(Uri ABaseUri, string AAction)
        {
            FBaseUri = ABaseUri;
            FAction = AAction;
            Parameters = new Dictionary<string, string>();
        }

        public IDictionary<string, string> Parameters { get; private set; }

        /// <summary>
        /// The issuer address with wa and the added parameters, URL-encoded.
        /// </summary>
        public string WriteQueryString()
        {
            StringBuilder lQuery = new StringBuilder("wa=" + HttpUtility.UrlEncode(FAction));
            foreach (KeyValuePair<string, string> lParameter in Parameters)
            {
                lQuery.Append("&" + HttpUtility.UrlEncode(lParameter.Key) + "=" + HttpUtility.UrlEncode(lParameter.Value));
            }
            string lBase = FBaseUri.AbsoluteUri;
            return lBase + (lBase.IndexOf('?') >= 0 ? "&" : "?") + lQuery;
        }
    }

    public class SignOutCleanupRequestMessage : SignOutRequestMessage
    {
        public SignOutCleanupRequestMessage(Uri ABaseUri) : base(ABaseUri, "wsignoutcleanup1.0")
        {
        }
    }
}

namespace System.IdentityModel.Services.Configuration
{
    /// <summary>
    /// The system.identityModel.services section of Web.config, handed on as its XML.
    /// </summary>
    public class SystemIdentityModelServicesSection : IConfigurationSectionHandler
    {
        public object Create(object AParent, object AConfigContext, XmlNode ASection)
        {
            return ASection;
        }
    }

    public class FederationConfiguration
    {
        public FederationConfiguration()
        {
            XmlNode lSection = ConfigurationManager.GetSection("system.identityModel.services") as XmlNode;
            XmlNode lWsFederation = lSection == null ? null : lSection.SelectSingleNode("federationConfiguration/wsFederation");
            WsFederationConfiguration = new WsFederationConfiguration
            {
                Issuer = ReadAttribute(lWsFederation, "issuer"),
                Realm = ReadAttribute(lWsFederation, "realm"),
                SignOutReply = ReadAttribute(lWsFederation, "signOutReply")
            };
        }

        public WsFederationConfiguration WsFederationConfiguration { get; private set; }

        private static string ReadAttribute(XmlNode ANode, string AName)
        {
            XmlAttribute lAttribute = ANode == null ? null : ANode.Attributes[AName];
            return lAttribute == null ? "" : lAttribute.Value;
        }
    }

    public class WsFederationConfiguration
    {
        public string Issuer { get; set; }
        public string Realm { get; set; }
        public string SignOutReply { get; set; }
    }
}
