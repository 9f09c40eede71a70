/*
 * Turns an XML schema description into ordered lists of tagged SQL commands for a client database.
 * The constructor loads the description once into FSchemaXml, and every other method reads only
 * that document. Drop and create commands can be built for all tables or a single table.
 * GetSchemaUpgrades replays upgrade entries newer than a given version and reuses GetTableCreates
 * for whole-table upgrades. Each method appends to a list the caller owns and never clears it, so
 * the order of calls sets the order of the commands.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Collections.Generic;
using System.Web;
using System.Web.Services.Protocols;
using System.Web.Security;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.SessionState;
using System.Web.UI;


using System.Web.UI.WebControls;
using System.Web.Services;
using System.ComponentModel;






using System.Resources;
using System.Data.SqlClient;
using System.Runtime.Remoting.Messaging;


using WPMobileProxy;





namespace WPMobileProxy.Central
{
    /// <summary>
    /// Original Class, Member Description: OTGSchemaFuncs
    /// </summary>
    public  class OTGSchemaFuncs
    {
        /// <summary>
        /// Stays empty when the schema file is absent, so the table queries return no nodes and
        /// GetCurrentSchemaVersion throws on the null root.
        /// </summary>
        private System.Xml.XmlDocument FSchemaXml = new System.Xml.XmlDocument();

        public OTGSchemaFuncs()
        {
            string lFileName = AppDomain.CurrentDomain.BaseDirectory;

            // The relative path is joined by plain string concatenation, not Path.Combine.
            lFileName = lFileName + @"\Central\XML\OTGMobileSchema.xml";
            System.IO.FileInfo lFileInfo = new System.IO.FileInfo(lFileName);
            // A missing file is tolerated silently, but a file that is present and malformed still
            // makes Load throw.
            if (lFileInfo.Exists == true)
            {
                FSchemaXml.Load(lFileName);
            }
            
        }

        /// <summary>
        /// Original Name: GetTableDrops
        /// Original Function Description: Get Table Drops
        /// </summary>
        /// <param name="AOTGSyncCommand">Original datatype: List(Of OTGSyncCommand)</param>
        public void GetTableDrops (ref List<WPMobileProxy.OTGSyncCommand> AOTGSyncCommand)
        {

            XmlNodeList lXmlNodeList = FSchemaXml.SelectNodes("MobileSchema/Tables/Table");
            foreach (XmlNode lXmlTableNode in lXmlNodeList)
            {
                // The table name comes straight from the Name attribute, and a Table node without
                // one throws a NullReferenceException.
                string lSql = "DROP TABLE IF EXISTS " + lXmlTableNode.Attributes["Name"].Value;
                AOTGSyncCommand.Add(new WPMobileProxy.OTGSyncCommand("SQLD", lSql));
			}
        }

        /// <summary>
        /// An empty name adds no XPath filter, so commands are built for every table.
        /// </summary>
        public void GetTableCreates (ref List<WPMobileProxy.OTGSyncCommand> AOTGSyncCommand)
        {
            GetTableCreates (ref AOTGSyncCommand, "");
        }

        /// <summary>
        /// Original Name: GetTableCreates
        /// Original Function Description: Get Table Creates
        /// </summary>
        /// <param name="AOTGSyncCommand">Original datatype: List(Of OTGSyncCommand)</param>
        public void GetTableCreates (ref List<WPMobileProxy.OTGSyncCommand> AOTGSyncCommand, string ATableName)
        {

            // A name of "Orders" gives the query MobileSchema/Tables/Table[@Name='Orders']. When
            // nothing matches, no command is added.
            XmlNodeList lXmlNodeList = FSchemaXml.SelectNodes("MobileSchema/Tables/Table" + (ATableName.Length > 0 ? "[@Name='" + ATableName + "']" : ""));
            foreach (XmlNode lXmlTableNode in lXmlNodeList)
            {
                string lSql = string.Format("CREATE TABLE IF NOT EXISTS {0} (", lXmlTableNode.Attributes["Name"].Value);
                // The flag puts a comma before every field except the first.
                bool lFirstField = true;
                foreach (XmlNode lXMLField in lXmlTableNode.SelectNodes("Field"))
                {
                    if (lFirstField == true)
                    {
                        lFirstField = false;
                    }
                    else
                    {
                        lSql += ", ";
                    }

                    // Fields Id INTEGER (PrimaryKey and AutoIncrement "true") and Title TEXT give
                    // "CREATE TABLE IF NOT EXISTS Orders (Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    // Title TEXT)".
                    lSql += lXMLField.Attributes["Name"].Value + " " + lXMLField.Attributes["Type"].Value;

                    // Only the exact lowercase value "true" counts, and an absent attribute counts
                    // as false.
                    if (lXMLField.Attributes["PrimaryKey"] != null && lXMLField.Attributes["PrimaryKey"].Value == "true")
                    {
                        lSql += " PRIMARY KEY";
                    }

                    if (lXMLField.Attributes["AutoIncrement"] != null && lXMLField.Attributes["AutoIncrement"].Value == "true")
                    {
                        lSql += " AUTOINCREMENT";
                    }

                }
                // A table with no Field children still yields "CREATE TABLE IF NOT EXISTS Name
                // ()".
                lSql += ")";

                AOTGSyncCommand.Add(new WPMobileProxy.OTGSyncCommand("SQLC", lSql));
			}

        }

        /// <summary>
        /// Original Name: GetCurrentSchemaVersion
        /// Original Function Description: GetCurrentSchemaVersion
        /// </summary>
        /// <returns>Original datatype: string</returns>
        public  string GetCurrentSchemaVersion ()
        {

            // The version comes back as text, which GetSchemaUpgrades then parses as an integer
            // for its comparison.
            return FSchemaXml.SelectSingleNode("MobileSchema").Attributes["Version"].Value;
        }

        /// <summary>
        /// Original Name: GetSchemaUpgrades
        /// Original Function Description: Get Schema Upgrades
        /// </summary>
        /// <param name="AOTGSyncCommand">Original datatype: List(Of OTGSyncCommand)</param>
        /// <param name="ATableSchemaFromVersion">Original datatype: string</param>
        public void GetSchemaUpgrades (ref List<WPMobileProxy.OTGSyncCommand> AOTGSyncCommand, string ATableSchemaFromVersion)
        {

            // Tracks tables created earlier in this call so that later Field upgrades for them are
            // skipped, because the create already uses the full field list from the Tables
            // section.
            StringCollection lCreatedTables = new StringCollection();

            // Upgrades are handled in document order and are not sorted by version.
            XmlNodeList lXmlNodeList = FSchemaXml.SelectNodes("MobileSchema/SchemaUpgrades/Upgrade");
			// The comparison is strict, so starting from "3" applies upgrades 4 and 5 but not 3.
			// Non-numeric text in either version makes Convert.ToInt32 throw a FormatException.
			foreach (XmlNode lXmlUpgradeNode in lXmlNodeList)
			{
				//Check if version is higher than passed in upgrade version
				if (Convert.ToInt32(lXmlUpgradeNode.Attributes["Version"].Value) > Convert.ToInt32(ATableSchemaFromVersion))
                {
                    foreach (XmlNode lXmlTableNode in lXmlUpgradeNode.SelectNodes("Table"))
                    {
                        // Any UpgradeType other than these three values is ignored, and a missing
                        // UpgradeType attribute throws.
                        if (lXmlTableNode.Attributes["UpgradeType"].Value == "Table")
                        {
                            // The create statement uses the table's definition in the Tables
                            // section, not any fields listed under the upgrade.
                            GetTableCreates(ref AOTGSyncCommand, lXmlTableNode.Attributes["Name"].Value);
                            lCreatedTables.Add(lXmlTableNode.Attributes["Name"].Value);
                        }
                        else if (lXmlTableNode.Attributes["UpgradeType"].Value == "Update")
                        {
                            XmlNodeList lXMLUpdateList = lXmlTableNode.SelectNodes("Update");
                            foreach (XmlNode lXMLUpdate in lXMLUpdateList)
                            {
                                // The Update text is emitted as-is, tagged "SQLU".
                                AOTGSyncCommand.Add(new WPMobileProxy.OTGSyncCommand("SQLU", lXMLUpdate.InnerText));
							}
                        }
                        else if (lXmlTableNode.Attributes["UpgradeType"].Value == "Field"
                            && lCreatedTables.IndexOf(lXmlTableNode.Attributes["Name"].Value) == -1)
                        {
                            foreach (XmlNode lXMLField in lXmlTableNode.SelectNodes("Field"))
                            {
								// A table of Orders with field Notes of type TEXT gives "ALTER
								// TABLE Orders ADD COLUMN Notes TEXT".
								string lSql = string.Format("ALTER TABLE {0} ADD COLUMN {1} {2}", lXmlTableNode.Attributes["Name"].Value, lXMLField.Attributes["Name"].Value, lXMLField.Attributes["Type"].Value);

                                if (lXMLField.Attributes["PrimaryKey"] != null && lXMLField.Attributes["PrimaryKey"].Value == "true")
                                {
                                    lSql += " PRIMARY KEY";
                                }

                                if (lXMLField.Attributes["AutoIncrement"] != null && lXMLField.Attributes["AutoIncrement"].Value == "true")
                                {
                                    lSql += " AUTOINCREMENT";
                                }

                                AOTGSyncCommand.Add(new WPMobileProxy.OTGSyncCommand("SQLA", lSql));
							}

                            // A separate second pass ensures that every ADD COLUMN for this table
                            // comes before any AfterAdd statement, so those statements can use all
                            // the new columns.
                            foreach (XmlNode lXMLField in lXmlTableNode.SelectNodes("Field"))
                            {
								foreach (XmlNode lXMLNode in lXMLField.SelectNodes("AfterAdd"))
                                {
                                    AOTGSyncCommand.Add(new WPMobileProxy.OTGSyncCommand("SQLU", lXMLNode.InnerText));
                                }
							}
                        }
                    }
                }
			}
        }

    }

}
