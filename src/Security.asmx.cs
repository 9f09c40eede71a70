/*
 * Exposes script-callable web methods that a mobile client uses to synchronize, search, approve
 * and sign out, and forwards the remote calls to a lazily built OTGMain client whose address,
 * credentials and cookies come from configuration and the current request. Methods that reach the
 * server call InitOTGMain first, and that call also creates the FLanguageResource table that later
 * lookups rely on. Synchronize turns the client's return code and outbound DataSet into an ordered
 * list of OTGSyncCommand entries: SQL for the device's local database and JavaScript for it to
 * run. When the device UI is rebuilt, GetUIFromDisk reads files from the application folder,
 * strips directive blocks through ProcessDirectives against license attributes, and resolves
 * ::text:: markers through FLanguageResource. GetDataSetFromObject converts the JSON-shaped
 * inbound object into a DataSet with untyped columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IdentityModel.Services;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;
using WPMobileProxy.Central;

namespace WPMobileProxy
{
    /// <summary>
    /// ScriptService lets browser script call these methods with JSON, which is how object
    /// parameters such as AInboundData arrive as nested dictionaries and arrays.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class Security : System.Web.Services.WebService
    {
        /// <summary>
        /// Client for the remote service. It is null until InitOTGMain runs and null again after
        /// Dispose, so any member that uses it must run after InitOTGMain in the same instance.
        /// </summary>
        private OTG.OTGMain FOTGMain;
        /// <summary>
        /// Holds one table, MAIN, of ResourceID and Description pairs. InitOTGMain creates that
        /// table, GetUIFromDisk refills it for each file, and ReplaceResourceID reads it, so
        /// Tables[0] does not exist before InitOTGMain.
        /// </summary>
        private DataSet FLanguageResource = new DataSet();

        /// <summary>
        /// Returns the field as is, which is null unless InitOTGMain has run.
        /// </summary>
        public OTG.OTGMain OTGMainService
        {
            get { return FOTGMain; }
        }

        public void InitOTGMain()
        {
            // Only the first call builds the client and later calls do nothing, so the cookies and
            // credentials copied here come from the request that triggered creation.
            if (FOTGMain == null)
            {
                FOTGMain = new OTG.OTGMain();
                string lWorkPlaceURL = OTGFuncs.ConfigReadKey("WorkPlaceURL");
                // A trailing slash is added when missing, so a base of host/app and one of
                // host/app/ both give host/app/OTG/OTGMain.asmx.
                if (!lWorkPlaceURL.EndsWith("/"))
                {
                    lWorkPlaceURL = lWorkPlaceURL + "/";
                }
                FOTGMain.Url = lWorkPlaceURL + "OTG/OTGMain.asmx";

                String lWorkPlaceADUserName = OTGFuncs.ConfigReadKey("WorkPlaceADUserName");
                String lWorkPlaceADPassword = OTGFuncs.ConfigReadKey("WorkPlaceADPassword");
                String lWorkPlaceADDomain = OTGFuncs.ConfigReadKey("WorkPlaceADDomain");
                CookieContainer lCookieContainer = new CookieContainer();
                // Each incoming cookie is copied into the client's container with the request host
                // as its domain, so the remote call carries the caller's cookies.
                foreach (string lKey in Context.Request.Cookies.AllKeys)
                {
                    lCookieContainer.Add(new Cookie(lKey, Context.Request.Cookies[lKey].Value, Context.Request.Cookies[lKey].Path, Context.Request.Url.Host));
                }
                FOTGMain.CookieContainer = lCookieContainer;
                // The MAIN table is added inside the null check because adding a second table with
                // the same name to the DataSet would throw.
                DataTable lResourceTbl = FLanguageResource.Tables.Add("MAIN");
                lResourceTbl.Columns.Add("ResourceID");
                lResourceTbl.Columns.Add("Description");
                // An empty configured user name leaves Credentials untouched. Only a non-empty
                // name attaches explicit domain credentials.
                if (lWorkPlaceADUserName.Length > 0)
                {
                    FOTGMain.Credentials = new System.Net.NetworkCredential(lWorkPlaceADUserName, lWorkPlaceADPassword, lWorkPlaceADDomain);
                }
                // An infinite timeout makes the proxy wait without limit. A full provisioning sync
                // can take a long time.
                FOTGMain.Timeout = System.Threading.Timeout.Infinite;
            }
        }

        /// <summary>
        /// Releases the client through the override below and then skips finalization.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private string GetOtgUrl()
        {
            string lOTGWebURL = string.Empty;
            if (Context.Request != null && Context.Request.Url != null)
            {
                string lBasePath = Context.Request.Url.GetLeftPart(UriPartial.Authority);
                string lVirtualDir = HttpContext.Current.Request.ApplicationPath;
                lOTGWebURL = lBasePath + lVirtualDir;
            }
            return lOTGWebURL;
        }

        protected override void Dispose(bool disposing)
        {
            // The client is disposed only on explicit disposal, and the field is cleared so that a
            // later InitOTGMain builds a fresh client.
            if (disposing && FOTGMain != null)
            {
                FOTGMain.Dispose();
                FOTGMain = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Not Used
        /// </summary>
        /// <param name="AWPURL"></param>
        /// <param name="ADevice"></param>
        /// <param name="AUserName"></param>
        [WebMethod]
        public void NavigateWP(string AWPURL, string ADevice, string AUserName)
        {
            // When the device argument equals the literal sentinel, the UUID cookie's value
            // replaces it.
            if (ADevice == "xxxxxxxxxx")
            {
                ADevice = Context.Request.Cookies.Get("UUID").Value;
            }
        }

        /// <summary>
        /// Sends a sync confirmation for the device. It uses the same sentinel substitution as
        /// Synchronize but reads an existing UUID cookie instead of creating one.
        /// </summary>
        [WebMethod]
        public void SynchronizeConfirm(string AVersion, string ADevice, string AConfirmationID)
        {
            if (ADevice == "xxxxxxxxxx")
            {
                ADevice = Context.Request.Cookies.Get("UUID").Value;
            }
            InitOTGMain();
            // Forwards the three values and returns nothing to the caller.
            FOTGMain.SynchronizeConfirm(AVersion, ADevice, AConfirmationID);
        }

        /// <summary>
        /// Runs a server lookup for one inbound record and returns it as rows of exactly three
        /// strings: a header row of column names, a row of captions, then one row per result row.
        /// </summary>
        [WebMethod]
        public List<OTGSearchResult> Search(string AVersion, string ADevice, string AUserName, string APassword, string ATableSchemaVersion, string AConnectionServerID, string AZoomID, string ASearchValue, string AInboundRecord)
        {
            JavaScriptSerializer lSerializer = new JavaScriptSerializer();
            // AInboundRecord must be a JSON object of string values. For example,
            // {"A":"1","B":"x"} becomes a one-row MAIN table with columns A and B.
            Dictionary<string, string> lDeserializedJson = lSerializer.Deserialize<Dictionary<string, string>>(AInboundRecord);
            DataSet lInboundDataset = new DataSet();
            DataTable lMainTable = lInboundDataset.Tables.Add("MAIN");
            // Columns are added in a first pass so that the row created below already has every
            // key as a column.
            foreach (string lKey in lDeserializedJson.Keys)
            {
                lMainTable.Columns.Add(lKey);
            }
            DataRow lMainRow = lMainTable.NewRow();
            foreach (string lKey in lDeserializedJson.Keys)
            {
                lMainRow[lKey] = lDeserializedJson[lKey];
            }
            lMainTable.Rows.Add(lMainRow);
            List<OTGSearchResult> lResult = new List<OTGSearchResult>();

            DataSet lZoomResult = new DataSet();

            InitOTGMain();

            // The client fills lZoomResult through the ref argument. Only its first table is read
            // below.
            FOTGMain.Search(AVersion, ADevice, AUserName, APassword, ATableSchemaVersion, lInboundDataset, ref lZoomResult, AZoomID, ASearchValue);

            // The first two entries carry the names and then the captions of the first three
            // columns. A result table with fewer than three columns makes these index reads throw.
            lResult.Add(new OTGSearchResult(new List<string> { lZoomResult.Tables[0].Columns[0].ColumnName, lZoomResult.Tables[0].Columns[1].ColumnName, lZoomResult.Tables[0].Columns[2].ColumnName }));
            lResult.Add(new OTGSearchResult(new List<string> { lZoomResult.Tables[0].Columns[0].Caption, lZoomResult.Tables[0].Columns[1].Caption, lZoomResult.Tables[0].Columns[2].Caption }));
            foreach (DataRow lZoomRow in lZoomResult.Tables[0].Rows)
            {
                // Each value is turned into text with ToString, so a DBNull value becomes an empty
                // string.
                lResult.Add(new OTGSearchResult(new List<string> { lZoomRow[0].ToString(), lZoomRow[1].ToString(), lZoomRow[2].ToString() }));
            }

            return lResult;
        }

        /// <summary>
        /// Not marked as a web method, so only server code reaches it. It passes an empty RQName to
        /// the overload below.
        /// </summary>
        public void ApprovalSync(string AVersion, string ADevice, string AUserName, string APassword, string ATableSchemaVersion, string AConnectionServerID, object AInboundData, string ACompanyDB, string AType, string AKey)
        {
            ApprovalSync(AVersion, ADevice, AUserName, APassword, ATableSchemaVersion, AConnectionServerID, AInboundData, ACompanyDB, AType, AKey, "");
        }

        /// <summary>
        /// Sends approval data with a requisition name and returns the client's resulting commands,
        /// converted the same way Synchronize converts them.
        /// </summary>
        [WebMethod]
        public List<OTGSyncCommand> ApprovalSync(string AVersion, string ADevice, string AUserName, string APassword, string ATableSchemaVersion, string AConnectionServerID, object AInboundData, string ACompanyDB, string AType, string AKey, string ARQName)
        {
            JavaScriptSerializer lSerializer = new JavaScriptSerializer();
            DataSet lInboundDataset;

            // A null inbound object gives an empty DataSet, so only the two tables added below
            // reach the client.
            if (AInboundData != null)
            {
                lInboundDataset = GetDataSetFromObject(AInboundData, AVersion, ADevice, AUserName, ATableSchemaVersion, AConnectionServerID);
            }
            else
            {
                lInboundDataset = new DataSet();
            }

            // An empty SyncCommand table is supplied so that the lookup by name after the call
            // finds it. The client returns its commands through the ref DataSet.
            DataTable lSyncCommandTable = new DataTable("SyncCommand");
            lInboundDataset.Tables.Add(lSyncCommandTable);
            lSyncCommandTable.Columns.Add("Type");
            lSyncCommandTable.Columns.Add("Command");
            lSyncCommandTable.Columns.Add("Values");

            // Adding MAIN throws if the inbound object already had a table with that name, because
            // DataSet table names must be unique.
            DataTable lMainTable = lInboundDataset.Tables.Add("MAIN");
            lMainTable.Columns.Add("RQName");
            DataRow lMainRow = lMainTable.NewRow();
            lMainRow["RQName"] = ARQName;
            lMainTable.Rows.Add(lMainRow);

            InitOTGMain();
            FOTGMain.ApprovalSync(AVersion, ADevice, AUserName, APassword, ATableSchemaVersion, AConnectionServerID, ref lInboundDataset, ACompanyDB, AType, AKey);
            List<OTGSyncCommand> lResult = new List<OTGSyncCommand>();
            // Each row becomes one command. A non-empty Values column holds JSON of a list of
            // string lists, for example [["1","a"],["2","b"]], which becomes the command's
            // parameter rows.
            foreach (DataRow lRow in lInboundDataset.Tables["SyncCommand"].Rows)
            {
                if (lRow["Values"] != DBNull.Value && lRow["Values"].ToString().Length > 0)
                {
                    lResult.Add(new OTGSyncCommand(lRow["Type"].ToString(), lRow["Command"].ToString(), lSerializer.Deserialize<List<List<string>>>(lRow["Values"].ToString())));
                }
                else
                {
                    lResult.Add(new OTGSyncCommand(lRow["Type"].ToString(), lRow["Command"].ToString()));
                }
            }

            return lResult;
        }
        /// <summary>
        /// Main sync entry. It checks the client version, sends inbound data to the server, and
        /// builds the ordered command list the device runs: schema resets, UI and sync-definition
        /// reloads, the server's own commands, and finally the success flags and sync confirmation.
        /// </summary>
        [WebMethod]
        public List<OTGSyncCommand> Synchronize(string AVersion, string ADevice, string AUserName, string APassword, string ATableSchemaVersion, string AConnectionServerID, object AInboundData, string AOTGVersion, string AAutoSync)
        {
            List<OTGSyncCommand> lResult = new List<OTGSyncCommand>();
            // For the sentinel device value, a UUID cookie identifies the device. When the cookie
            // is absent, it is created from the client address and the current time, in the form
            // address-yyyyMMdd-HH:mm:ss.
            if (ADevice == "xxxxxxxxxx")
            {
                HttpCookie lDeviceCookie = Context.Request.Cookies.Get("UUID");
                if (lDeviceCookie == null)
                {
                    lDeviceCookie = new HttpCookie("UUID", Context.Request.UserHostAddress + "-" + DateTime.Now.ToString("yyyyMMdd-HH:mm:ss"));
                    // A MaxValue expiry makes the cookie persistent, so later calls from the same
                    // client carry the same ID.
                    lDeviceCookie.Expires = DateTime.MaxValue;
                    Context.Response.Cookies.Set(lDeviceCookie);
                }
                // On the very call that creates the cookie, the request has none: the new cookie's
                // value is this call's device ID.
                ADevice = lDeviceCookie.Value;
            }

            // AVersion must have at least three dot-separated integer parts, so 15.2.7 gives 15, 2
            // and 7. Fewer parts or non-numeric parts throw. Only the major part is tested below.
            int lVersionMajor = Convert.ToInt32(AVersion.Split('.')[0]);
            int lVersionMinor = Convert.ToInt32(AVersion.Split('.')[1]);
            int lVersionRelease = Convert.ToInt32(AVersion.Split('.')[2]);

            // Clients below major version 15 get a single alert command and nothing else, and the
            // server is never called.
            if (lVersionMajor < 15)
            {
                lResult.Add(new OTGSyncCommand("JST", "peldelinAlert('This WorkPlace OTG Server requires at least version 15 of the Mobile Application to be installed, your current version is " + HttpUtility.JavaScriptStringEncode(AVersion) + ". Update your WorkPlace Mobile Application and try again.', '',function (){document.getElementById('txtWMConnect_ConnectUserName').focus();});"));
                return lResult;
            }

            // A server ID that differs from the configured one, including an empty ID, marks a
            // first connection. Demo data is then initialized and the inbound data is not read.
            bool lDoDemoDataInit = AConnectionServerID != OTGFuncs.ConfigReadKey("OTGServerID");
            // Demo mode starts from configuration, but the loop below turns it off as soon as the
            // device sends any row in a table other than WMCompany.
            bool lDemoMode = OTGFuncs.ConfigReadKeyAsBool("DemoMode");

            InitOTGMain();

            DataSet lInboundDataset;
            if (!lDoDemoDataInit)
            {
                lInboundDataset = GetDataSetFromObject(AInboundData, AVersion, ADevice, AUserName, ATableSchemaVersion, AConnectionServerID);
                // For example, WMCompany with two rows and an empty WMEXPExpense keeps demo mode
                // on, while a single WMTETime row turns it off.
                foreach (DataTable lTable in lInboundDataset.Tables)
                {
                    if (lTable.TableName != "WMCompany" && lTable.Rows.Count > 0)
                    {
                        lDemoMode = false;
                        break;
                    }
                }
                // With Debug set, writes the call arguments and the inbound DataSet as XML to a
                // timestamped file under DebugPath. A trailing backslash is added to the path when
                // it is missing.
                if (OTGFuncs.ConfigReadKeyAsBool("Debug"))
                {
                    string lPath = OTGFuncs.ConfigReadKey("DebugPath");
                    if (lPath.Substring(lPath.Length - 1, 1) != "\\") lPath += "\\";
                    string lBaseFileName = "OTG_Security_Synchronize_" + DateTime.Now.ToString("yyyyMMdd_HH_mm_ss");
                    StreamWriter localStreamWriter = new StreamWriter(File.OpenWrite(lPath + lBaseFileName + ".txt"));
                    localStreamWriter.WriteLine("Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    localStreamWriter.WriteLine("");
                    localStreamWriter.WriteLine("Version: " + AVersion);
                    localStreamWriter.WriteLine("Device: " + ADevice);
                    localStreamWriter.WriteLine("UserName: " + AUserName);
                    localStreamWriter.WriteLine("Table Schema Version: " + ATableSchemaVersion);
                    localStreamWriter.WriteLine("OTG Server ID: " + AConnectionServerID);
                    localStreamWriter.WriteLine("OTG Version: " + AOTGVersion);
                    localStreamWriter.WriteLine("AutoSync: " + AAutoSync);

                    localStreamWriter.WriteLine("");
                    localStreamWriter.WriteLine("Demo Init: " + lDemoMode);

                    localStreamWriter.WriteLine("");
                    localStreamWriter.WriteLine("---INBOUND DATASET XML---");
                    localStreamWriter.WriteLine(lInboundDataset.GetXml());
                    localStreamWriter.Close();
                }
            }
            else
            {
                lInboundDataset = new DataSet();
            }
            // The client fills these two values through ref arguments. They feed the alert and
            // confirm commands built below.
            string lAlertMessage = "";
            string lAlertButtonType = "";

            JavaScriptSerializer lSerializer = new JavaScriptSerializer();
            DataSet lOutboundDataset = new DataSet();
            // As in ApprovalSync, an empty SyncCommand table is supplied so the client's commands
            // can be read from it after the call.
            DataTable lSyncCommandTable = new DataTable("SyncCommand");
            lOutboundDataset.Tables.Add(lSyncCommandTable);
            lSyncCommandTable.Columns.Add("Type");
            lSyncCommandTable.Columns.Add("Command");
            lSyncCommandTable.Columns.Add("Values");

            string lButtonLabels = "";

            // A device schema version of "0" requests a full schema. The NOMOD argument follows
            // the configured DemoMode value, not the locally adjusted lDemoMode.
            int lRetCode = FOTGMain.Synchronize(AVersion, ADevice, AUserName, APassword, ATableSchemaVersion, lInboundDataset, ref lOutboundDataset, ref lAlertMessage, ref lAlertButtonType, ATableSchemaVersion == "0", lDoDemoDataInit, lDemoMode, OTGFuncs.ConfigReadKeyAsBool("DemoMode") ? "NOMOD" : "", ref lButtonLabels, "", "");

            // This return code sends the device to the connect screen, sets the cookie domain and
            // opens the login page at the application URL, then appends the client's commands. No
            // schema or UI work follows.
            if (lRetCode == (int)OTG.CProvisioningReturnCodes.OnlyCheckModuleError)
            {
                lResult.Add(new OTGSyncCommand("JSG", "Index_GoToConnect();"));
                String lLoginApplicationName = GetOtgUrl() + "/LoginSuccess.aspx";
                String lDomainName = Context.Request.Url.Host;
                lResult.Add(new OTGSyncCommand("JSG", "setCookieDomain('" + lDomainName + "');"));
                // The login page opens after 500 ms. When button 2 is pressed in it, a progress
                // message shows and the stacked success handler runs after 50 ms.
                lResult.Add(new OTGSyncCommand("JST", "setTimeout(function() { peldelinLogin('" + lLoginApplicationName + "', 'Login', function(aButton){if(aButton==2){peldelinProgressShow('Logging In...');setTimeout(function(){Index_JSStack_Run(AOnSuccess);}, 50);}},'button') }, 500);"));
                foreach (DataRow lRow in lOutboundDataset.Tables["SyncCommand"].Rows)
                {
                    if (lRow["Values"] != DBNull.Value && lRow["Values"].ToString().Length > 0)
                    {
                        lResult.Add(new OTGSyncCommand(lRow["Type"].ToString(), lRow["Command"].ToString(), lSerializer.Deserialize<List<List<string>>>(lRow["Values"].ToString())));
                    }
                    else
                    {
                        lResult.Add(new OTGSyncCommand(lRow["Type"].ToString(), lRow["Command"].ToString()));
                    }
                }
            }
            else if ((lRetCode == (int)OTG.CProvisioningReturnCodes.InvalidCredentials) || (lRetCode == (int)OTG.CProvisioningReturnCodes.SyncUserAccountIdMissing) || (lRetCode == (int)OTG.CProvisioningReturnCodes.InvalidCredentialsSyncLimit) || (lRetCode == (int)OTG.CProvisioningReturnCodes.UserAccountSyncLimit)) // Bad Return Code
            {
                // Credential and sync-limit failures mark the device as not connected, both in its
                // WMSetting table and in the view model. They then show the server's message,
                // JavaScript-encoded, and return focus to the user-name box.
                lResult.Add(new OTGSyncCommand("SQLU", "UPDATE WMSetting SET ConnectionSuccessful = 0"));
                lResult.Add(new OTGSyncCommand("JSG", "$.wp.WMSettingVM.ConnectionSuccessful=0;$.wp.WMSettingVM.LastSync=0;"));
                lResult.Add(new OTGSyncCommand("JST", "peldelinAlert('" + HttpUtility.JavaScriptStringEncode(lAlertMessage) + "','',function (){document.getElementById('txtWMConnect_ConnectUserName').focus();});"));
            }
            else
            {
                // A confirm prompt is shown for a missing schema version (unless the device sent
                // "0"), for a company update, or on a first connection. lAlertButtonType chooses
                // the prompt's buttons.
                if ((((lRetCode == (int)OTG.CProvisioningReturnCodes.MissingTableSchemaVersion) && (ATableSchemaVersion != "0")) || (lRetCode == (int)OTG.CProvisioningReturnCodes.UpdateCompany)) || lDoDemoDataInit)
                {
                    lResult.Add(new OTGSyncCommand("JST", "peldelinConfirm('" + HttpUtility.JavaScriptStringEncode(lAlertMessage) + "', 'Confirm', function(aButton){if(aButton==2){peldelinProgressShow('Synchronizing Data...');setTimeout(function(){Index_JSStack_Run(AOnSuccess);}, 50);}},'" + lAlertButtonType + "');"));
                }
                OTGSchemaFuncs lSchemaFuncs = new OTGSchemaFuncs();
                // The server's current schema version is a numeric string, because Convert.ToInt32
                // parses it below.
                string lSchemaVersion = lSchemaFuncs.GetCurrentSchemaVersion();
                // Full rebuild: every table is dropped and created, then the current schema
                // version and server ID are recorded on the device. A missing schema, a company
                // update, schema "0", a first connection or demo mode each trigger it.
                if (((lRetCode == (int)OTG.CProvisioningReturnCodes.MissingTableSchemaVersion) || (lRetCode == (int)OTG.CProvisioningReturnCodes.UpdateCompany) || (ATableSchemaVersion == "0")) || lDoDemoDataInit || lDemoMode)
                {
                    lSchemaFuncs.GetTableDrops(ref lResult);
                    lSchemaFuncs.GetTableCreates(ref lResult);
                    // With an empty server ID, the columns ConnectionServerID, OTGVersion and
                    // SyncInterval are added to WMSetting before the updates below write to them.
                    if (AConnectionServerID == "")
                    {
                        lResult.Add(new OTGSyncCommand("JSG", "$.wp.database.transaction(function (tx) {tx.executeSql('ALTER TABLE WMSetting ADD COLUMN ConnectionServerID TEXT');tx.executeSql('ALTER TABLE WMSetting ADD COLUMN OTGVersion INTEGER');tx.executeSql('ALTER TABLE WMSetting ADD COLUMN SyncInterval INTEGER'); });"));
                    }
                    lResult.Add(new OTGSyncCommand("SQLU", "UPDATE WMSetting SET TableSchemaVersion= " + lSchemaVersion));
                    lResult.Add(new OTGSyncCommand("SQLU", "UPDATE WMSetting SET ConnectionServerID='" + OTGFuncs.ConfigReadKey("OTGServerID") + "'"));
                    lResult.Add(new OTGSyncCommand("JSG", "$.wp.WMSettingVM.TableSchemaVersion='" + lSchemaVersion + "';"));
                    lResult.Add(new OTGSyncCommand("JSG", "$.wp.WMSettingVM.ConnectionServerID ='" + OTGFuncs.ConfigReadKey("OTGServerID") + "';"));
                    // Removes the device's attachment folder and recreates it through
                    // Index_CreateAttachDirectory. Only the error handler differs between the
                    // cordova path and the other path.
                    lResult.Add(new OTGSyncCommand("JSG", "if($.wp.attachmentDirectory)if(cordova)$.wp.attachmentDirectory.removeRecursively(function(){Index_CreateAttachDirectory();},function(err){alert('ERR $.wp.attachmentDirectory.removeRescursively'+JSON.stringify(err));});else $.wp.attachmentDirectory.removeRecursively(function(){Index_CreateAttachDirectory();},function(err){console.log('ERR removeRecursively:'+JSON.stringify(err));}); "));
                }
                else if (Convert.ToInt32(ATableSchemaVersion) < Convert.ToInt32(lSchemaVersion))
                {
                    // Otherwise, an older numeric device schema, such as 7 against 9, receives
                    // only the upgrade steps from its own version, followed by the new version
                    // number.
                    lSchemaFuncs.GetSchemaUpgrades(ref lResult, ATableSchemaVersion);
                    lResult.Add(new OTGSyncCommand("SQLU", "UPDATE WMSetting SET TableSchemaVersion = " + lSchemaVersion));
                    lResult.Add(new OTGSyncCommand("JSG", "$.wp.WMSettingVM.TableSchemaVersion='" + lSchemaVersion + "';"));
                }
                // The UI, scripts and sync definitions are reloaded in four cases: a manual sync
                // (AAutoSync "0") with ResetAppOnSync set, any schema-rebuild condition, an
                // OTGVersion that differs from the device's, or a first connection or demo mode.
                if (
                        (OTGFuncs.ConfigReadKeyAsBool("ResetAppOnSync") && (AAutoSync == "0")) ||
                        ((lRetCode == (int)OTG.CProvisioningReturnCodes.MissingTableSchemaVersion) || (lRetCode == (int)OTG.CProvisioningReturnCodes.UpdateCompany) || (ATableSchemaVersion == "0")) ||
                        (OTGFuncs.ConfigReadKey("OTGVersion") != AOTGVersion) ||
                        lDoDemoDataInit || lDemoMode
                    )
                {
                    // The four tables are cleared first so that the inserts below replace their
                    // contents instead of adding to old rows.
                    lResult.Add(new OTGSyncCommand("SQLU", "DELETE FROM WMUI"));
                    lResult.Add(new OTGSyncCommand("SQLU", "DELETE FROM WMJavaScript"));
                    lResult.Add(new OTGSyncCommand("SQLU", "DELETE FROM WMSyncTable"));
                    lResult.Add(new OTGSyncCommand("SQLU", "DELETE FROM WMSyncAttachment"));
                    // Each file is read with apostrophes doubled so its text fits inside the
                    // single-quoted SQL literal. The outbound LicenseAttribute table decides which
                    // directive blocks survive.
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMJavaScript (Type, JavaScript) VALUES(0,'" + GetUIFromDisk("DashboardInit.js", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "')"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMJavaScript (Type, JavaScript) VALUES(0,'" + GetUIFromDisk("Central\\TTSFuncs.js", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "')"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMJavaScript (Type, JavaScript) VALUES(0,'" + GetUIFromDisk("Central\\WMFuncs.js", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "')"));
                    // This Type 1 entry stores a single call string rather than a file body.
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMJavaScript (Type, JavaScript) VALUES(1,'wp_currency_funcs_load(Index_DashboardInit);')"));

                    // Each WMUI row stores a page under its file name as ID, with Type 1 and
                    // company key 0.
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMEXPExpense.html',1,'" + GetUIFromDisk("Expense\\WMEXPExpense.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMEXPExpenseEntry.html',1,'" + GetUIFromDisk("Expense\\WMEXPExpenseEntry.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMEXPApproval.html',1,'" + GetUIFromDisk("Expense\\WMEXPApproval.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMEXPApprovalLines.html',1,'" + GetUIFromDisk("Expense\\WMEXPApprovalLines.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMEXPMaps.html',1,'" + GetUIFromDisk("Expense\\WMEXPMaps.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMDashboard.html',1,'" + GetUIFromDisk("Central\\WMDashboard.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMAttach.html',1,'" + GetUIFromDisk("Central\\WMAttach.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMAttachDisplay.html',1,'" + GetUIFromDisk("Central\\WMAttachDisplay.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMExternalApp.html',1,'" + GetUIFromDisk("Central\\WMExternalApp.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMRQApproval.html',1,'" + GetUIFromDisk("Requisition\\WMRQApproval.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMRQApprovalLines.html',1,'" + GetUIFromDisk("Requisition\\WMRQApprovalLines.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMRQRequisition.html',1,'" + GetUIFromDisk("Requisition\\WMRQRequisition.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMTETime.html',1,'" + GetUIFromDisk("Time\\WMTETime.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMTEApproval.html',1,'" + GetUIFromDisk("Time\\WMTEApproval.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMTEApprovalLines.html',1,'" + GetUIFromDisk("Time\\WMTEApprovalLines.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMUI (ID, Type, PageHTML, PELDELINCompanyKey) VALUES('WMTETimeEntry.html',1,'" + GetUIFromDisk("Time\\WMTETimeEntry.html", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "',0)"));

                    // Each WMSyncTable row maps a local table to the SELECT that collects rows to
                    // send: rows not online and flagged Send, and rows flagged Recall or Remove.
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMSyncTable (TableName,SelectSQL) VALUES('WMEXPExpense','SELECT E.WMEXPExpenseKey, E.Day, E.DateCreated, E.Description AS ExpDesc, E.Type, T.TypeID AS TypeDesc, E.AmtExtended, E.Price, E.OnLine, E.Recall, E.Quantity, E.PELDELINCompanyKey, WMCurrency.CurrencyID,E.EXPMobileExpenseKey,E.Remove,E.ProjectL1,E.ProjectL2,E.ProjectL3,E.EXPTypeID,E.EXPPayMethod,E.CreateExp,E.InUse ,E.EXPName, E.Comment,E.DeptID,E.CountryID,D.Description AS DeptDesc,C.Description AS CountryDesc FROM WMEXPExpense E LEFT OUTER JOIN WMCurrency ON WMCurrency.WMCurrencyKey = E.WMCurrencyKey LEFT OUTER JOIN WMDept D ON E.WMDeptKey = D.WMDeptKey LEFT OUTER JOIN WMCountry C ON E.WMCountryKey = C.WMCountryKey LEFT OUTER JOIN WMEXPType T ON E.WMEXPTypeKey = T.WMEXPTypeKey WHERE (E.OnLine=0 AND E.Send=1) OR E.Recall=1 OR E.Remove=1')"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMSyncTable (TableName,SelectSQL) VALUES('WMTETime','SELECT T.WMTETimeKey, T.Comment, T.Day, T.DateCreated, T.Hours, T.OnLine, T.Recall,T.TEMobileTimeKey,T.PELDELINCompanyKey,T.TEMobileTimeKey,T.Remove,PT.PABillTypeKey,LG.PALaborGroupKey,PA.PAPhaseActivityKey,P.PAProjectKey,PP.PAProjectPhaseKey,S.PAShiftKey,E.TEEarningCodeKey,T.ProjectL1,T.ProjectL2,T.ProjectL3,T.CreateTime,T.InUse,T.LastError,T.TimePeriodKey FROM WMTETime T LEFT OUTER JOIN WMPABillType PT ON T.WMPABillTypeKey = PT.WMPABillTypeKey LEFT OUTER JOIN WMPALaborGroup LG ON T.WMPALaborGroupKey = LG.WMPALaborGroupKey LEFT OUTER JOIN WMPAPhaseActivity PA ON T.WMPAPhaseActivityKey = PA.WMPAPhaseActivityKey LEFT OUTER JOIN WMPAProject P ON T.WMPAProjectKey = P.WMPAProjectKey LEFT OUTER JOIN WMPAProjectPhase PP ON T.WMPAProjectPhaseKey = PP.WMPAProjectPhaseKey LEFT OUTER JOIN WMPAShift S ON T.WMPAShiftKey = S.WMPAShiftKey LEFT OUTER JOIN WMTEEarningCode E ON T.WMTEEarningCodeKey = E.WMTEEarningCodeKey  WHERE (T.OnLine=0 AND T.Send=1) OR T.Recall=1 OR T.Remove=1')"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMSyncTable (TableName,SelectSQL) VALUES('WMRQRequisition','SELECT R.WMRQRequisitionKey, R.AmtExtended, R.Comment, R.Description AS RqDesc, R.EXPTypeID, T.TypeID AS TypeDesc, R.RQName,R.Remove,R.InUse, R.OnLine, R.Price,R.ProjectL1, R.ProjectL2, R.ProjectL3, R.Recall, R.Quantity, R.PELDELINCompanyKey, WMCurrency.CurrencyID,R.RQMobileRequisitionKey,R.CreateRq,R.VendorID,R.WMAPVendorKey,R.DeptID,D.Description AS DeptDesc, R.udfNumericField01, R.udfTextField01, R.udfTextField02, R.udfTextField03  FROM WMRQRequisition R LEFT OUTER JOIN WMCurrency ON WMCurrency.WMCurrencyKey = R.WMCurrencyKey LEFT OUTER JOIN WMDept D ON R.WMDeptKey = D.WMDeptKey LEFT OUTER JOIN WMEXPType T ON R.WMEXPTypeKey = T.WMEXPTypeKey WHERE (R.OnLine=0 AND R.Send=1) OR R.Recall=1 OR R.Remove=1')"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMSyncTable (TableName,SelectSQL) VALUES('WMCompany','SELECT * FROM WMCompany ORDER BY CompanyName')"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMSyncTable (TableName,SelectSQL) VALUES('WMHTMLNav','SELECT * FROM WMHTMLNav')"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMSyncTable (TableName,SelectSQL) VALUES('WMEXPMileage','SELECT * FROM WMEXPMileage R LEFT OUTER JOIN  WMEXPExpense E ON E.WMEXPExpenseKey = R.WMEXPExpenseKey WHERE (E.OnLine=0 AND E.Send=1) OR E.Recall=1 OR E.Remove=1')"));

                    // These three queries take attachments whose parent record is online and whose
                    // Status is neither 2 nor 3, paired with the parent's server key and table
                    // name.
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMSyncAttachment (TableName,SelectSQL) VALUES('WMEXPExpenseAttach','SELECT A.WMEXPExpenseAttachKey AS MobileTranKey, A.Status, A.WCAttachKey, E.EXPMobileExpenseKey AS ServerTranKey, ''EXPMobileExpense'' AS ServerTranTable, E.PELDELINCompanyKey FROM WMEXPExpenseAttach A INNER JOIN WMEXPExpense E ON E.WMEXPExpenseKey=A.WMEXPExpenseKey WHERE E.Online=1 AND A.Status <> 2 AND A.Status <> 3')"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMSyncAttachment (TableName,SelectSQL) VALUES('WMTETimeAttach','SELECT A.WMTETimeAttachKey AS MobileTranKey, A.Status, A.WCAttachKey, T.TEMobileTimeKey AS ServerTranKey, ''TEMobileTime'' AS ServerTranTable, T.PELDELINCompanyKey FROM WMTETimeAttach A INNER JOIN WMTETime T ON T.WMTETimeKey=A.WMTETimeKey WHERE T.Online=1 AND A.Status <> 2 AND A.Status <> 3')"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMSyncAttachment (TableName,SelectSQL) VALUES('WMRQRequisitionAttach','SELECT A.WMRQRequisitionAttachKey AS MobileTranKey, A.Status, A.WCAttachKey, T.RQMobileRequisitionKey AS ServerTranKey, ''RQMobileRequisition'' AS ServerTranTable, T.PELDELINCompanyKey FROM WMRQRequisitionAttach A INNER JOIN WMRQRequisition T ON T.WMRQRequisitionKey=A.WMRQRequisitionKey WHERE T.Online=1 AND A.Status <> 2 AND A.Status <> 3')"));

                    // These three take Status 3 attachments on their own, with server key 0 and no
                    // join to a parent record.
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMSyncAttachment (TableName,SelectSQL) VALUES('WMEXPExpenseAttach','SELECT A.WMEXPExpenseAttachKey AS MobileTranKey, A.Status, A.WCAttachKey, 0 AS ServerTranKey, ''EXPMobileExpense'' AS ServerTranTable, A.PELDELINCompanyKey FROM WMEXPExpenseAttach A WHERE A.Status = 3')"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMSyncAttachment (TableName,SelectSQL) VALUES('WMTETimeAttach','SELECT A.WMTETimeAttachKey AS MobileTranKey, A.Status, A.WCAttachKey, 0 AS ServerTranKey, ''TEMobileTime'' AS ServerTranTable, A.PELDELINCompanyKey FROM WMTETimeAttach A WHERE A.Status = 3')"));
                    lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMSyncAttachment (TableName,SelectSQL) VALUES('WMRQRequisitionAttach','SELECT A.WMRQRequisitionAttachKey AS MobileTranKey, A.Status, A.WCAttachKey, 0 AS ServerTranKey, ''RQMobileRequisition'' AS ServerTranTable, A.PELDELINCompanyKey FROM WMRQRequisitionAttach A WHERE A.Status = 3')"));

                    // When the configured OTGVersion differs from the device's, it is written to
                    // WMSetting and to the view model.
                    if (OTGFuncs.ConfigReadKey("OTGVersion") != AOTGVersion)
                    {
                        lResult.Add(new OTGSyncCommand("SQLU", "UPDATE WMSetting SET OTGVersion = '" + OTGFuncs.ConfigReadKey("OTGVersion") + "'"));
                        lResult.Add(new OTGSyncCommand("JSG", "$.wp.WMSettingVM.OTGSchemaVersion='" + OTGFuncs.ConfigReadKey("OTGVersion") + "';"));
                    }
                    if (AVersion == "12.0.1" || AVersion == "12.0.2")
                    {
                        lResult.Add(new OTGSyncCommand("SQLI", "INSERT INTO WMJavaScript (Type, JavaScript) VALUES(0,'" + GetUIFromDisk("Index_Patch01.js", true, lOutboundDataset.Tables["LicenseAttribute"], AUserName) + "')"));
                        if (OTGFuncs.ConfigReadKey("OTGVersion") != AOTGVersion)
                        {
                            lResult.Add(new OTGSyncCommand("JSG", GetUIFromDisk("Index_Patch01.js", false, lOutboundDataset.Tables["LicenseAttribute"], AUserName)));
                        }
                    }

                }

                // The client's own commands come after the schema and UI commands, so they run
                // against the rebuilt tables.
                foreach (DataRow lRow in lOutboundDataset.Tables["SyncCommand"].Rows)
                {
                    if (lRow["Values"] != DBNull.Value && lRow["Values"].ToString().Length > 0)
                    {
                        lResult.Add(new OTGSyncCommand(lRow["Type"].ToString(), lRow["Command"].ToString(), lSerializer.Deserialize<List<List<string>>>(lRow["Values"].ToString())));
                    }
                    else
                    {
                        lResult.Add(new OTGSyncCommand(lRow["Type"].ToString(), lRow["Command"].ToString()));
                    }

                }

                // The success flags come after every data command.
                lResult.Add(new OTGSyncCommand("SQLU", "UPDATE WMSetting SET ConnectionSuccessful = 1"));

                lResult.Add(new OTGSyncCommand("JSG", "$.wp.WMSettingVM.ConnectionSuccessful=1;$.wp.WMSettingVM.LastSync=new Date().getTime();"));

                //#42347 SET DEFAULT Date Format
                {
                    // Requires an UserPreferences table with at least one row in the outbound
                    // DataSet. The first row's DateFormat becomes the short format.
                    string lDateFormat = lOutboundDataset.Tables["UserPreferences"].Rows[0]["DateFormat"].ToString();
                    lResult.Add(new OTGSyncCommand("JSG", "$.wp.WMSettingVM.DateFormatShort= '" + lDateFormat + "'"));
                    // For example, a format starting with d, such as dd/MM/yyyy, gives d MMM,
                    // yyyy.
                    lResult.Add(new OTGSyncCommand("JSG", "$.wp.WMSettingVM.DateFormatDescriptive= '" + GetDateFormatDescriptive(lDateFormat) + "'"));

                    // After the sync confirmation, the page reloads index.html if the app was
                    // reset, the OTG version changed, this was a first connection, or the device's
                    // schema string differs from the server's. Otherwise AOnSuccess or the
                    // dashboard init runs in place.
                    if ((OTGFuncs.ConfigReadKeyAsBool("ResetAppOnSync") && (AAutoSync == "0")) || (OTGFuncs.ConfigReadKey("OTGVersion") != AOTGVersion) || lDoDemoDataInit || ATableSchemaVersion != lSchemaVersion)
                    {
                        lResult.Add(new OTGSyncCommand("JST", "Index_SyncConfirm('" + HttpUtility.JavaScriptStringEncode(lButtonLabels) + "',function(){Index_UpdateLastSync(function(){window.location.replace('index.html');});});"));
                    }
                    else
                    {
                        lResult.Add(new OTGSyncCommand("JST", "Index_SyncConfirm('" + HttpUtility.JavaScriptStringEncode(lButtonLabels) + "',function(){Index_UpdateLastSync(function(){if(AOnSuccess){AOnSuccess();} else Index_DashboardInit(null, true)});});"));
                    }
                }
            }
            return lResult;
        }

        [WebMethod]
        public object GetAuthenticationMethod()
        {
            // Returns an object with one success property that holds the client's answer, which
            // SignOut compares with SSO.
            InitOTGMain();
            return new
            {
                success = FOTGMain.GetAuthenticationMethod()
            };
        }

        [WebMethod]
        public object SignOut()
        {
            // Removes each request cookie name from the response's cookie collection before the
            // authentication method is checked.
            foreach (string lKey in Context.Request.Cookies.AllKeys)
            {
                Context.Response.Cookies.Remove(lKey);
            }
            InitOTGMain();
            // For SSO, the local session ends and two sign-out URLs are returned for the client to
            // visit. One is for the identity provider and one is a cleanup URL, both built on the
            // configured issuer with the realm and reply address.
            if (FOTGMain.GetAuthenticationMethod() == "SSO")
            {
                System.IdentityModel.Services.Configuration.FederationConfiguration lFedConf = FederatedAuthentication.FederationConfiguration;
                string lWtRealm = lFedConf.WsFederationConfiguration.Realm;
                string lWReply = lFedConf.WsFederationConfiguration.SignOutReply;
                string lFederationPassiveAddress = FederatedAuthentication.WSFederationAuthenticationModule.Issuer;

                //build url for signing out of IP Provider (ADFS specific)
                SignOutRequestMessage lIpSignOutRequest = new SignOutRequestMessage(new Uri(lFederationPassiveAddress));
                lIpSignOutRequest.Parameters.Add("wreply", lWReply);
                lIpSignOutRequest.Parameters.Add("wtrealm", lWtRealm);

                //build url for signing out of .Net application
                SignOutCleanupRequestMessage lWsFedSignOutRequest = new SignOutCleanupRequestMessage(new Uri(lFederationPassiveAddress));
                lWsFedSignOutRequest.Parameters.Add("wreply", lWReply);
                lWsFedSignOutRequest.Parameters.Add("wtrealm", lWtRealm);

                // Ends the session through the session module before the two query strings are
                // written. The messages were already built from configuration above.
                FederatedAuthentication.SessionAuthenticationModule.SignOut();
                string lIPSignOutUrl = lIpSignOutRequest.WriteQueryString();
                string lWsFedSignOutUrl = lWsFedSignOutRequest.WriteQueryString();

                return new
                {
                    success = "success",
                    signoutip = lIPSignOutUrl,
                    signoutappsso = lWsFedSignOutUrl
                };
            }
            else
            {
                // Every other authentication method only reports success.
                return new
                {
                    success = "success"
                };
            }
        }
        /// <summary>
        /// Reads a file from the application's physical folder, applies directives, flattens it to
        /// one line, optionally doubles apostrophes, fills the OCR URL and replaces each ::text::
        /// marker with its language resource. It calls FOTGMain, so InitOTGMain must have run.
        /// </summary>
        public string GetUIFromDisk(string AFileName, bool AEscapeApostrophe, DataTable ALicenseAttr, string AUserName)
        {
            // AFileName is relative and uses backslash separators, such as Central\WMFuncs.js.
            string lRet = File.ReadAllText(HttpContext.Current.Request.MapPath(HttpContext.Current.Request.ApplicationPath) + "\\" + AFileName);
            lRet = ProcessDirectives(lRet, ALicenseAttr);
            // Removes // comments only where a line ends in CRLF, but not the // after the colon
            // of an absolute URL. It then joins all lines and doubles backslashes so the text can
            // sit inside a quoted literal.
            lRet = Regex.Replace(lRet, @"(?<!:)\/\/.*\r\n", "").Replace("\r\n", "").Replace("\r", "").Replace("\n", "").Replace("\\", "\\\\");
            // Callers pass false when the text will run as script directly rather than sit inside
            // an SQL string.
            if (AEscapeApostrophe)
            {
                lRet = lRet.Replace("'", "''");
            }
            // A blank OCR_URL setting falls back to a fixed address.
            string lOCR_URL = OTGFuncs.ConfigReadKey("OCR_URL").Trim();
            if (lOCR_URL.Length == 0)
            {
                lOCR_URL = "https://ocr.service.example/ocr";
            }
            // The OCR marker is replaced before the generic marker pass so that it is never looked
            // up as a language resource.
            lRet = lRet.Replace("::OCR_URL::", lOCR_URL);

            // The pattern matches the shortest run of text between two :: pairs. For example,
            // ::Save:: gives the ResourceID ::Save::, colons included.
            if (Regex.IsMatch(lRet, @"::(?<TEXT>((?!::).)*)::"))
            {
                MatchCollection lMatches = Regex.Matches(lRet, @"::(?<TEXT>((?!::).)*)::");
                // The table is cleared so that only this file's markers are sent. A marker that
                // appears twice adds two rows.
                FLanguageResource.Tables[0].Clear();
                for (int lLoop = 0; lLoop < lMatches.Count; lLoop++)
                {
                    FLanguageResource.Tables[0].Rows.Add(new object[] { lMatches[lLoop].Value, "" });
                }
                if (FLanguageResource.Tables[0].Rows.Count > 0)
                {
                    // The client fills Description for each ResourceID through the ref DataSet.
                    FOTGMain.LanguageReplaceString(AUserName, ref FLanguageResource);
                }

                // Each match goes to ReplaceResourceID, and a marker with no resource stays as it
                // was.
                lRet = Regex.Replace(lRet, @"::(?<TEXT>((?!::).)*)::", ReplaceResourceID);
            }

            return lRet;
        }

        private string ReplaceResourceID(Match AMatch)
        {
            string lRet = AMatch.ToString();
            // Looks up the whole match, colons included, with apostrophes doubled for the Select
            // filter. The first matching row wins, and with no row the marker text is returned
            // unchanged.
            DataRow[] lRows = FLanguageResource.Tables[0].Select("ResourceID='" + AMatch.ToString().Replace("'", "''") + "'");
            if (lRows.Length > 0)
            {
                lRet = lRows[0]["Description"].ToString();
            }
            return lRet;
        }

        private string GetDateFormatDescriptive(string strDateFormat)
        {
            // Only the first character decides, and it is case-sensitive, so a format starting
            // with D uses the default. An empty string throws on this index.
            switch (strDateFormat[0])
            {
                case 'M':
                    return "MMM d, yyyy";
                case 'y':
                    return "yyyy, MMM d";
                case 'd':
                    return "d MMM, yyyy";
                default:
                    return "MMM d, yyyy";

            }
        }

        private string ProcessDirectives(string AFile, DataTable ALicenseAttr)
        {
            int lStart = AFile.IndexOf("{$if", 0);
            if (lStart > -1)
            {
                string lFeatures = "";
                int lOffset = lStart - 1;

                for (int lLoop = lOffset; lLoop > -1; lLoop--)
                {
                    if (AFile.Substring(lLoop, 1).Trim().Length > 0)
                    {
                        if (lLoop >= 2 && (AFile.Substring(lLoop - 1, 2) == "//" || AFile.Substring(lLoop - 1, 2) == "/*"))
                        {
                            lOffset = lLoop - 1;
                            break;
                        }
                        else
                        {
                            if (lLoop >= 4 && AFile.Substring(lLoop - 3, 4) == "<!--")
                            {
                                lOffset = lLoop - 3;
                                break;
                            }
                        }
                        break;
                    }
                }

                // Removes the opener and the four characters of {$if. lStart now points at the
                // feature list, which runs up to the next } and is trimmed.
                AFile = AFile.Remove(lOffset, lStart + 4 - lOffset);
                lStart = lOffset;

                int lEnd = AFile.IndexOf("}", lStart);
                if (lEnd > -1)
                {
                    lFeatures = AFile.Substring(lStart, lEnd - lStart).Trim();
                    lEnd = lEnd + 1;
                    for (int lLoop = lEnd; lLoop < AFile.Length; lLoop++)
                    {
                        if (AFile.Substring(lLoop, 1).Trim().Length > 0)
                        {
                            if (lLoop <= AFile.Length - 3 && AFile.Substring(lLoop, 3) == "-->")
                            {
                                lEnd = lLoop + 3;
                                break;
                            }
                            else
                            {
                                if (lLoop <= AFile.Length - 2 && AFile.Substring(lLoop, 2) == "*/")
                                {
                                    lEnd = lLoop + 2;
                                    break;
                                }
                            }
                            break;
                        }
                    }

                    // Removes from the feature list through lEnd inclusive, which also takes the
                    // one character after the } or comment closer.
                    AFile = AFile.Remove(lStart, lEnd + 1 - lStart);
                    bool lCondition = false;

                    // The condition is true when any listed feature, such as EXP|TE, has a
                    // LicenseAttribute row whose Value is non-empty and not OFF, NO or 0. A
                    // feature with no row counts as off.
                    foreach (string lFeature in lFeatures.Split('|'))
                    {
                         DataRow[] lAttrs = ALicenseAttr.Select("Attribute='" + lFeature.Replace("'", "''") + "'");
                         if (lAttrs.Length > 0)
                         {
                             string lValue = lAttrs[0]["Value"].ToString();
                             if (lValue != "OFF" && lValue != "NO" && lValue != "0" && lValue.Length > 0)
                             {
                                 lCondition = true;
                                 break;
                             }
                         }
                    }
                    // Each pass pairs the first {$if with the first {$endif after it. With no
                    // {$endif, the text is returned with only the {$if marker removed and no later
                    // directive handled.
                    int lEndIf = AFile.IndexOf("{$endif", lStart);
                    if (lEndIf > -1)
                    {
                        // Uses the same backward scan as for {$if, so an {$endif inside a comment
                        // loses its opener too.
                        lOffset = lEndIf - 1;
                        for (int lLoop = lOffset; lLoop > -1; lLoop--)
                        {
                            if (AFile.Substring(lLoop, 1).Trim().Length > 0)
                            {
                                if (lLoop >= 2 && (AFile.Substring(lLoop - 1, 2) == "//" || AFile.Substring(lLoop - 1, 2) == "/*"))
                                {
                                    lOffset = lLoop - 1;
                                    break;
                                }
                                else
                                {
                                    if (lLoop >= 4 && AFile.Substring(lLoop - 3, 4) == "<!--")
                                    {
                                        lOffset = lLoop - 3;
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                        // Removes the opener and the seven characters of {$endif. lOffset is now
                        // where the end marker began.
                        AFile = AFile.Remove(lOffset, lEndIf + 7 - lOffset);
                        lEnd = AFile.IndexOf("}", lOffset);
                        if (lEnd > -1)
                        {
                            lEnd = lEnd + 1;
                            for (int lLoop = lEnd; lLoop < AFile.Length; lLoop++)
                            {
                                if (AFile.Substring(lLoop, 1).Trim().Length > 0)
                                {
                                    if (lLoop <= AFile.Length - 3 && AFile.Substring(lLoop, 3) == "-->")
                                    {
                                        lEnd = lLoop + 3;
                                        break;
                                    }
                                    else
                                    {
                                        if (lLoop <= AFile.Length - 2 && AFile.Substring(lLoop, 2) == "*/")
                                        {
                                            lEnd = lLoop + 2;
                                            break;
                                        }
                                    }
                                    break;
                                }
                            }
                            // When true, only the rest of the end marker is removed and the block
                            // body stays. When false, everything from the block start through the
                            // end marker is removed.
                            if (lCondition)
                            {
                                AFile = AFile.Remove(lOffset, lEnd + 1 - lOffset);
                            }
                            else
                            {
                                AFile = AFile.Remove(lStart, lEnd + 1 - lStart);
                            }
                            // Recursion searches again from index 0, so each further directive is
                            // handled in a new pass.
                            return ProcessDirectives(AFile, ALicenseAttr);
                        }
                    }
                }
            }
            return AFile;
        }
        /// <summary>
        /// Expects a dictionary of table name to an array of row dictionaries, as the script
        /// serializer produces (an object[] here, an ArrayList under Mono); other shapes fail the
        /// casts. Columns are untyped, and their names come from the first row.
        /// </summary>
        public DataSet GetDataSetFromObject(object AObjectDataSet, string AVersion, string ADevice, string AUserName, string ATableSchemaVersion, string AConnectionServerID)
        {
            // The debug file is opened only in Debug mode, and the finally block closes it even
            // when a cast throws.
            StreamWriter localStreamWriter = null;
            if (OTGFuncs.ConfigReadKeyAsBool("Debug"))
            {
                string lPath = OTGFuncs.ConfigReadKey("DebugPath");
                if (lPath.Substring(lPath.Length - 1, 1) != "\\") lPath += "\\";
                string lBaseFileName = "OTG_Security_Synchronize_" + DateTime.Now.ToString("yyyyMMdd_HH_mm_ss") + "_GetDateSetFromObject";
                localStreamWriter = new StreamWriter(File.OpenWrite(lPath + lBaseFileName + ".txt"));
                localStreamWriter.WriteLine("Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                localStreamWriter.WriteLine("Version: " + AVersion);
                localStreamWriter.WriteLine("Device: " + ADevice);
                localStreamWriter.WriteLine("UserName: " + AUserName);
                localStreamWriter.WriteLine("Table Schema Version: " + ATableSchemaVersion);
                localStreamWriter.WriteLine("OTG Server ID: " + AConnectionServerID);
                localStreamWriter.WriteLine("---INBOUND Object DataSet---");
            }
            DataSet lDataSet = new DataSet();

            try
            {
                // Each key becomes a table name. Its value must enumerate rows that are
                // string-keyed dictionaries, or the casts throw.
                foreach (KeyValuePair<string, object> lPair in (Dictionary<string, object>)AObjectDataSet)
                {
                    DataTable lTable = new DataTable(lPair.Key);
                    lDataSet.Tables.Add(lTable);
                    if (localStreamWriter != null) localStreamWriter.WriteLine("Add Table:" + lPair.Key);
                    bool lFirstRow = true;
                    int lRow = 0;
                    // A key with an empty row list still adds a table, but with no columns.
                    foreach (object lObj in (System.Collections.IEnumerable)lPair.Value)
                    {
                        // The first row sets the starting columns, and later rows add any new key
                        // as a column. Rows {A,B} then {A,C} give columns A, B and C, with C empty
                        // in the first row and B empty in the second.
                        if (lFirstRow)
                        {
                            lFirstRow = false;
                            foreach (KeyValuePair<string, object> lCol in (Dictionary<string, object>)lObj)
                            {
                                if (localStreamWriter != null) localStreamWriter.WriteLine("Add Column " + lCol.Key.Length.ToString() + ":>>" + lCol.Key + "<<");
                                lTable.Columns.Add(lCol.Key);
                            }
                        }
                        lRow++;
                        // This extra pass only logs the row's keys and changes no data.
                        if (localStreamWriter != null)
                        {
                            foreach (KeyValuePair<string, object> lCol in (Dictionary<string, object>)lObj)
                            {
                                if (localStreamWriter != null) localStreamWriter.WriteLine("Add Column Row: " + lRow.ToString() + ":>>" + lCol.Key + "<<");
                            }
                        }
                        DataRow lRowData = lTable.NewRow();
                        foreach (KeyValuePair<string, object> lCol in (Dictionary<string, object>)lObj)
                        {
                            if (localStreamWriter != null) localStreamWriter.WriteLine("Add Column Row " + lRow.ToString() + " Data " + lCol.Key.Length.ToString() + ":>>" + lCol.Key + "<</>>" + ((lCol.Value == null) ? "null" : lCol.Value.ToString()) + "<<");
                            if (lTable.Columns.IndexOf(lCol.Key) == -1)
                            {
                                if (localStreamWriter != null) localStreamWriter.WriteLine("Add Missing Column " + lRow.ToString() + ":>>" + lCol.Key + "<<");
                                lTable.Columns.Add(lCol.Key);
                            }
                            // Values are assigned by column name into untyped columns, so the
                            // DataRow converts each value on assignment.
                            lRowData[lCol.Key] = lCol.Value;
                        }
                        // Rows are added in the order the enumeration yields them, so row order
                        // matches the inbound array.
                        lTable.Rows.Add(lRowData);
                    }
                }
            }
            finally
            {
                // The file gets a final Close line and is closed whether or not reading failed,
                // and any exception still propagates to the caller.
                if (localStreamWriter != null)
                {
                    localStreamWriter.WriteLine("Close");
                    localStreamWriter.Close();
                }
            }
            return lDataSet;
        }
    }
}
