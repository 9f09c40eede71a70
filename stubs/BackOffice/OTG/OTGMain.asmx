<%@ WebService Language="C#" Class="OTGMain" %>
// Stands in for the back office's SOAP service (OTG/OTGMain.asmx), which can't be had here. Each
// answer is computed from the call and the data in App_Data/BackOffice.xml.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;

[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class OTGMain : WebService
{
    // The same numbers as WPMobileProxy.OTG.CProvisioningReturnCodes.
    private const int Success = 0;
    private const int InvalidCredentials = 1;
    private const int MissingTableSchemaVersion = 5;
    private const int UpdateCompany = 6;
    private const int OnlyCheckModuleError = 7;

    private static readonly string FDataPath = HttpRuntime.AppDomainAppPath + "App_Data/";

    private static DataSet ReadData()
    {
        DataSet lData = new DataSet();
        lData.ReadXml(FDataPath + "BackOffice.xml");
        return lData;
    }

    private static DataRow FindUser(DataSet AData, string AUserName)
    {
        return AData.Tables["User"].Select("UserName='" + (AUserName ?? "").Replace("'", "''") + "'").FirstOrDefault();
    }

    private static string Translate(DataSet AData, string ALanguage, string AResourceID)
    {
        DataRow lRow = AData.Tables["Translation"].Select("Language='" + ALanguage.Replace("'", "''") + "' AND ResourceID='" + AResourceID.Replace("'", "''") + "'").FirstOrDefault();
        return lRow != null ? lRow["Description"].ToString() : AResourceID.Replace("::", "");
    }

    private static void AddCommand(DataSet ADataSet, string AType, string ACommand, List<List<string>> AValues)
    {
        ADataSet.Tables["SyncCommand"].Rows.Add(AType, ACommand, AValues == null ? "" : new JavaScriptSerializer().Serialize(AValues));
    }

    [WebMethod]
    public string GetAuthenticationMethod()
    {
        return ConfigurationManager.AppSettings["AuthenticationMethod"] ?? "";
    }

    [WebMethod]
    public void SynchronizeConfirm(string AVersion, string ADevice, string AConfirmationID)
    {
        Console.WriteLine("SynchronizeConfirm: device " + ADevice + ", confirmation " + AConfirmationID);
    }

    [WebMethod]
    public int Synchronize(string AVersion, string ADevice, string AUserName, string APassword, string ATableSchemaVersion, DataSet AInboundDataSet, ref DataSet AOutboundDataSet, ref string AAlertMessage, ref string AAlertButtonType, bool AFirstSync, bool ADemoDataInit, bool ADemoMode, string AModules, ref string AButtonLabels, string AReserved1, string AReserved2)
    {
        DataSet lData = ReadData();
        if (GetAuthenticationMethod() == "SSO" && string.IsNullOrEmpty(APassword))
        {
            return OnlyCheckModuleError;
        }
        DataRow lUser = FindUser(lData, AUserName);
        if (lUser == null || lUser["Password"].ToString() != APassword)
        {
            AAlertMessage = "The user name or password is not valid.";
            return InvalidCredentials;
        }
        string lLanguage = lUser["Language"].ToString();
        DataRow[] lCompanies = lData.Tables["Company"].Select("UserName='" + lUser["UserName"].ToString().Replace("'", "''") + "'");

        AddCommand(AOutboundDataSet, "SQLU", "DELETE FROM WMCompany", null);
        AddCommand(AOutboundDataSet, "SQLI", "INSERT INTO WMCompany (PELDELINCompanyKey, CompanyName, CompanyDB) VALUES (?, ?, ?)",
            lCompanies.Select(ACompany => new List<string> { ACompany["PELDELINCompanyKey"].ToString(), ACompany["CompanyName"].ToString(), ACompany["CompanyDB"].ToString() }).ToList());
        foreach (string lTableName in new[] { "WMEXPExpense", "WMTETime", "WMRQRequisition" })
        {
            DataTable lTable = AInboundDataSet == null ? null : AInboundDataSet.Tables[lTableName];
            if (lTable != null && lTable.Rows.Count > 0)
            {
                AddCommand(AOutboundDataSet, "SQLU", "UPDATE " + lTableName + " SET OnLine = 1, Send = 0, Recall = 0 WHERE " + lTableName + "Key = ?",
                    lTable.Rows.Cast<DataRow>().Select(ARow => new List<string> { ARow[lTableName + "Key"].ToString() }).ToList());
            }
        }

        DataTable lLicense = lData.Tables["LicenseAttribute"].Copy();
        AOutboundDataSet.Tables.Add(lLicense);
        DataTable lPreferences = AOutboundDataSet.Tables.Add("UserPreferences");
        lPreferences.Columns.Add("DateFormat");
        lPreferences.Rows.Add(lUser["DateFormat"]);
        AButtonLabels = Translate(lData, lLanguage, "::OK::") + "|" + Translate(lData, lLanguage, "::Cancel::");

        if (string.IsNullOrEmpty(ATableSchemaVersion))
        {
            AAlertMessage = "This device has no table schema version: its data will be rebuilt.";
            AAlertButtonType = "OKCancel";
            return MissingTableSchemaVersion;
        }
        DataTable lInboundCompanies = AInboundDataSet == null ? null : AInboundDataSet.Tables["WMCompany"];
        if (lInboundCompanies != null && lInboundCompanies.Rows.Count > 0)
        {
            IEnumerable<string> lDeviceKeys = lInboundCompanies.Rows.Cast<DataRow>().Select(ARow => ARow["PELDELINCompanyKey"].ToString()).Distinct();
            IEnumerable<string> lUserKeys = lCompanies.Select(ARow => ARow["PELDELINCompanyKey"].ToString());
            if (!new HashSet<string>(lDeviceKeys).SetEquals(lUserKeys))
            {
                AAlertMessage = "Your companies have changed: the data on this device will be replaced.";
                AAlertButtonType = "OKCancel";
                return UpdateCompany;
            }
        }
        if (ADemoDataInit)
        {
            AAlertMessage = "This device will be set up for this server.";
            AAlertButtonType = "OKCancel";
        }
        return Success;
    }

    [WebMethod]
    public void LanguageReplaceString(string AUserName, ref DataSet ALanguageResource)
    {
        DataSet lData = ReadData();
        DataRow lUser = FindUser(lData, AUserName);
        string lLanguage = lUser == null ? "" : lUser["Language"].ToString();
        foreach (DataRow lRow in ALanguageResource.Tables["MAIN"].Rows)
        {
            lRow["Description"] = Translate(lData, lLanguage, lRow["ResourceID"].ToString());
        }
    }

    [WebMethod]
    public void Search(string AVersion, string ADevice, string AUserName, string APassword, string ATableSchemaVersion, DataSet AInboundDataSet, ref DataSet AZoomResult, string AZoomID, string ASearchValue)
    {
        DataSet lData = ReadData();
        DataRow lList = lData.Tables["ZoomList"].Select("ZoomID='" + (AZoomID ?? "").Replace("'", "''") + "'").First();
        string[] lColumns = lList["Columns"].ToString().Split(',');
        string[] lCaptions = lList["Captions"].ToString().Split(',');
        DataTable lResult = AZoomResult.Tables.Add(AZoomID);
        for (int lLoop = 0; lLoop < 3; lLoop++)
        {
            lResult.Columns.Add(lColumns[lLoop]).Caption = lCaptions[lLoop];
        }
        foreach (DataRow lRow in lData.Tables["ZoomRow"].Select("ZoomID='" + AZoomID.Replace("'", "''") + "'"))
        {
            object[] lValues = { lRow["Value1"], lRow["Value2"], lRow["Value3"] };
            if (lValues.Any(AValue => AValue.ToString().IndexOf(ASearchValue ?? "", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                lResult.Rows.Add(lValues);
            }
        }
    }

    [WebMethod]
    public void ApprovalSync(string AVersion, string ADevice, string AUserName, string APassword, string ATableSchemaVersion, string AConnectionServerID, ref DataSet AInboundDataSet, string ACompanyDB, string AType, string AKey)
    {
        string lRQName = AInboundDataSet.Tables["MAIN"].Rows[0]["RQName"].ToString();
        List<List<string>> lLines = new List<List<string>>();
        foreach (DataTable lTable in AInboundDataSet.Tables)
        {
            if (lTable.TableName != "MAIN" && lTable.TableName != "SyncCommand")
            {
                foreach (DataRow lRow in lTable.Rows)
                {
                    lLines.Add(new List<string> { AType, AKey, lRQName, lRow["LineKey"].ToString(), lRow["Status"].ToString() });
                }
            }
        }
        AddCommand(AInboundDataSet, "SQLU", "DELETE FROM WMApproval WHERE Type = ? AND ApprovalKey = ?", new List<List<string>> { new List<string> { AType, AKey } });
        AddCommand(AInboundDataSet, "SQLI", "INSERT INTO WMApproval (Type, ApprovalKey, RQName, LineKey, Status) VALUES (?, ?, ?, ?, ?)", lLines);
    }

    [WebMethod]
    public byte[] GetAttachment(string APELDELINCompanyKey, string AValue)
    {
        return File.ReadAllBytes(FDataPath + "Attachments/" + APELDELINCompanyKey + "/" + AValue);
    }
}
