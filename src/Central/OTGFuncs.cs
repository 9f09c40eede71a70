using System.Configuration;

namespace WPMobileProxy.Central
{
    public static class OTGFuncs
    {
        /// <summary>
        /// The appSettings value of Web.config, "" when the key is absent.
        /// </summary>
        public static string ConfigReadKey(string AKey)
        {
            return ConfigurationManager.AppSettings[AKey] ?? "";
        }

        public static bool ConfigReadKeyAsBool(string AKey)
        {
            bool lRes;
            return bool.TryParse(ConfigReadKey(AKey).Trim(), out lRes) && lRes;
        }
    }
}
