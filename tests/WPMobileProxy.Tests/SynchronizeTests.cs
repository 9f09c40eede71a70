/*
 * Checks the Synchronize call against a device database kept in memory with SQLite. A first setup
 * sends schema version 0 and replays the returned SQL commands; later tests alter that database or
 * send its rows back and check what the next call returns. Replay runs only commands whose type
 * starts with SQL, once with no values or once for each value row, binding the strings as
 * positional parameters. Other tests check the confirm, failure and version answers, and call
 * Security directly to check how inbound data is parsed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WPMobileProxy.Tests
{
    [Collection("Server")]
    public class SynchronizeTests
    {
        private readonly Server FServer;

        public SynchronizeTests(Server AServer)
        {
            FServer = AServer;
        }

        /// <summary>
        /// A Synchronize call as the app makes it, for the configured server and the current OTG version.
        /// </summary>
        public static Dictionary<string, object> Request(string ATableSchemaVersion, string AUserName, string APassword, object AInboundData = null)
        {
            // Tests change single entries of this baseline to reach other answers, e.g. another
            // AConnectionServerID or AVersion; a null AInboundData becomes an empty object, so the
            // member is always sent.
            return new Dictionary<string, object>
            {
                ["AVersion"] = "15.1.3", ["ADevice"] = "device-1", ["AUserName"] = AUserName, ["APassword"] = APassword,
                ["ATableSchemaVersion"] = ATableSchemaVersion, ["AConnectionServerID"] = "OTG-LOCAL-01",
                ["AInboundData"] = AInboundData ?? new { }, ["AOTGVersion"] = "15.2", ["AAutoSync"] = "1"
            };
        }

        /// <summary>
        /// Runs each SQL command on the device database as the app does: once, or once for each set of values.
        /// </summary>
        private static void Replay(SqliteConnection ADevice, JToken ACommands)
        {
            // Types such as JSG and JST are scripts for the app, not SQL, and are skipped.
            foreach (JToken lCommand in ACommands.Where(ACommand => ((string)ACommand["Type"]).StartsWith("SQL")))
            {
                JToken lValues = lCommand["Values"];
                // Null Values means one run with no parameters; otherwise each inner array is one
                // run, so two value rows run the same INSERT twice.
                foreach (JToken lRun in lValues.Type == JTokenType.Null ? new JToken[] { new JArray() } : lValues.ToArray())
                {
                    using (SqliteCommand lSql = new SqliteCommand((string)lCommand["Command"], ADevice))
                    {
                        foreach (JToken lValue in lRun)
                        {
                            // Each value is bound as a string, in order, to the command's ?
                            // placeholders.
                            lSql.Parameters.Add(new SqliteParameter { Value = (string)lValue });
                        }
                        lSql.ExecuteNonQuery();
                    }
                }
            }
        }

        private static DataTable Query(SqliteConnection ADevice, string ASql)
        {
            DataTable lTable = new DataTable();
            using (SqliteCommand lSql = new SqliteCommand(ASql, ADevice))
            using (IDataReader lReader = lSql.ExecuteReader())
            {
                // Query also serves for INSERT, DROP and ALTER statements, which give an empty
                // table.
                lTable.Load(lReader);
            }
            return lTable;
        }

        private static string[] Commands(JToken ACommands, string AType)
        {
            return ACommands.Where(ACommand => (string)ACommand["Type"] == AType).Select(ACommand => (string)ACommand["Command"]).ToArray();
        }

        /// <summary>
        /// A device database after a first setup.
        /// </summary>
        private static SqliteConnection SetUpDevice(out JToken ACommands)
        {
            // Each call opens its own in-memory database, which lives only as long as this
            // connection, so tests share no device state.
            SqliteConnection lDevice = new SqliteConnection("Data Source=:memory:");
            lDevice.Open();
            // Schema version 0 asks for the full build, starting from an empty device.
            ACommands = Server.Call("Synchronize", Request("0", "alice", "secret"));
            Replay(lDevice, ACommands);
            return lDevice;
        }

        [Fact]
        public void FirstSetupBuildsTheDeviceDatabase()
        {
            JToken lCommands;
            using (SqliteConnection lDevice = SetUpDevice(out lCommands))
            {
                Assert.Equal("SQLD", (string)lCommands[0]["Type"]);
                // The first two updates record schema version 3 and the calling server's ID in
                // WMSetting.
                Assert.Equal(new[] { "UPDATE WMSetting SET TableSchemaVersion= 3", "UPDATE WMSetting SET ConnectionServerID='OTG-LOCAL-01'" }, Commands(lCommands, "SQLU").Take(2));
                Assert.Equal(16, Query(lDevice, "SELECT * FROM WMUI").Rows.Count);
                Assert.Equal(4, Query(lDevice, "SELECT * FROM WMJavaScript").Rows.Count);
                Assert.Equal("Contoso Ltd|Fabrikam Inc", string.Join("|", Query(lDevice, "SELECT CompanyName FROM WMCompany ORDER BY CompanyName").Rows.Cast<DataRow>().Select(ARow => ARow[0])));
                // The dashboard: unlicensed blocks removed, tokens in the user's language.
                string lDashboard = (string)Query(lDevice, "SELECT PageHTML FROM WMUI WHERE ID = 'WMDashboard.html'").Rows[0][0];
                Assert.Contains("title=\"Tableau de bord\"", lDashboard);
                Assert.DoesNotContain("<a ", lDashboard);
                Assert.DoesNotContain("{$", lDashboard);
                // Every stored query runs on the device.
                foreach (DataRow lRow in Query(lDevice, "SELECT SelectSQL FROM WMSyncTable UNION ALL SELECT SelectSQL FROM WMSyncAttachment").Rows)
                {
                    // Only a failing query throws, so this checks that each stored SQL fits the
                    // built schema, not what it returns.
                    Query(lDevice, (string)lRow[0]);
                }
                string[] lScripts = Commands(lCommands, "JSG");
                Assert.Contains("$.wp.WMSettingVM.DateFormatShort= 'dd/MM/yyyy'", lScripts);
                Assert.Contains("$.wp.WMSettingVM.DateFormatDescriptive= 'd MMM, yyyy'", lScripts);
                // The last script confirms the sync, with its button captions in the user's
                // language.
                Assert.StartsWith("Index_SyncConfirm('Valider|Annuler'", Commands(lCommands, "JST").Last());
            }
        }

        [Fact]
        public void UpToDateDeviceSendsExpenses()
        {
            JToken lSetup;
            using (SqliteConnection lDevice = SetUpDevice(out lSetup))
            {
                // Send = 1 marks the expense as waiting to go out, so the stored sync query picks
                // it up, as the count of 1 checks.
                Query(lDevice, "INSERT INTO WMEXPExpense (Description, OnLine, Send, Recall, Remove) VALUES ('Taxi', 0, 1, 0, 0)");
                string lSyncSql = (string)Query(lDevice, "SELECT SelectSQL FROM WMSyncTable WHERE TableName = 'WMEXPExpense'").Rows[0][0];
                DataTable lOutbound = Query(lDevice, lSyncSql);
                Assert.Equal(1, lOutbound.Rows.Count);
                // The inbound data repeats the device's companies, so they are seen as unchanged,
                // and the expense with its device key, as the app would send them.
                object lInbound = new Dictionary<string, object>
                {
                    ["WMCompany"] = Query(lDevice, "SELECT * FROM WMCompany").Rows.Cast<DataRow>().Select(ARow => new { PELDELINCompanyKey = ARow["PELDELINCompanyKey"] }),
                    ["WMEXPExpense"] = new[] { new { WMEXPExpenseKey = lOutbound.Rows[0]["WMEXPExpenseKey"], ExpDesc = "Taxi" } }
                };
                JToken lCommands = Server.Call("Synchronize", Request("3", "alice", "secret", lInbound));
                // With schema version 3 and the same companies, no SQLD or SQLC commands are sent.
                Assert.Empty(Commands(lCommands, "SQLD"));
                Assert.Empty(Commands(lCommands, "SQLC"));
                Replay(lDevice, lCommands);
                // After replay the expense no longer matches the sync query, so the returned
                // commands marked it as sent.
                Assert.Equal(0, Query(lDevice, lSyncSql).Rows.Count);
                Assert.Contains("if(AOnSuccess)", Commands(lCommands, "JST").Last());
            }
        }

        [Fact]
        public void OlderSchemaVersionGetsTheUpgrades()
        {
            JToken lSetup;
            using (SqliteConnection lDevice = SetUpDevice(out lSetup))
            {
                // The same device as it stood at schema version 1.
                foreach (string lSql in new[] { "DROP TABLE WMEXPMileage", "DROP TABLE WMApproval", "ALTER TABLE WMSetting DROP COLUMN ConnectionServerID", "ALTER TABLE WMSetting DROP COLUMN OTGVersion", "ALTER TABLE WMSetting DROP COLUMN SyncInterval" })
                {
                    Query(lDevice, lSql);
                }
                Query(lDevice, "INSERT INTO WMSetting (TableSchemaVersion) VALUES (1)");
                JToken lCommands = Server.Call("Synchronize", Request("1", "alice", "secret", new { WMCompany = new[] { new { PELDELINCompanyKey = 1 }, new { PELDELINCompanyKey = 2 } } }));
                Assert.Empty(Commands(lCommands, "SQLD"));
                // The upgrade adds back the three dropped columns and creates the two dropped
                // tables instead of rebuilding the database.
                Assert.Equal(new[] { "ALTER TABLE WMSetting ADD COLUMN ConnectionServerID TEXT", "ALTER TABLE WMSetting ADD COLUMN OTGVersion INTEGER", "ALTER TABLE WMSetting ADD COLUMN SyncInterval INTEGER" }, Commands(lCommands, "SQLA"));
                // Split(' ')[5] takes the sixth space-separated word of each SQLC command, which
                // holds the table name.
                Assert.Equal(new[] { "WMEXPMileage", "WMApproval" }, Commands(lCommands, "SQLC").Select(ASql => ASql.Split(' ')[5]));
                Replay(lDevice, lCommands);
                // "3|15": the version is raised to 3 and the new SyncInterval column gets 15, both
                // by the replayed commands.
                Assert.Equal("3|15", string.Join("|", Query(lDevice, "SELECT TableSchemaVersion, SyncInterval FROM WMSetting").Rows[0].ItemArray));
                Assert.Contains("$.wp.WMSettingVM.TableSchemaVersion='3';", Commands(lCommands, "JSG"));
            }
        }

        [Fact]
        public void NewDeviceIsConfirmedAndRebuilt()
        {
            Dictionary<string, object> lRequest = Request("3", "alice", "secret");
            // A server ID other than the configured one makes the answer ask before resetting the
            // device, then send the rebuild.
            lRequest["AConnectionServerID"] = "OTHER-SERVER";
            JToken lCommands = Server.Call("Synchronize", lRequest);
            Assert.StartsWith("peldelinConfirm('This device will be set up for this server.'", (string)lCommands[0]["Command"]);
            Assert.Equal("SQLD", (string)lCommands[1]["Type"]);
        }

        [Fact]
        public void ChangedCompaniesAreConfirmedAndRebuilt()
        {
            // The second user's companies differ from the single company sent, so the same
            // confirm-then-rebuild answer comes back.
            JToken lCommands = Server.Call("Synchronize", Request("3", "bob", "hunter2", new { WMCompany = new[] { new { PELDELINCompanyKey = 2 } } }));
            Assert.StartsWith("peldelinConfirm('Your companies have changed", (string)lCommands[0]["Command"]);
            Assert.Equal("SQLD", (string)lCommands[1]["Type"]);
        }

        [Fact]
        public void WrongPasswordGivesTheThreeFailureCommands()
        {
            JToken lCommands = Server.Call("Synchronize", Request("3", "alice", "wrong"));
            // A failed login gives exactly three commands: mark the connection failed, set a
            // script value, and show the alert.
            Assert.Equal(new[] { "SQLU", "JSG", "JST" }, lCommands.Select(ACommand => (string)ACommand["Type"]));
            Assert.Equal("UPDATE WMSetting SET ConnectionSuccessful = 0", (string)lCommands[0]["Command"]);
            Assert.StartsWith("peldelinAlert('The user name or password is not valid.'", (string)lCommands[2]["Command"]);
        }

        [Fact]
        public void AppVersionBelow15GetsOnlyTheAlert()
        {
            Dictionary<string, object> lRequest = Request("3", "alice", "secret");
            lRequest["AVersion"] = "14.2.0";
            JToken lCommands = Server.Call("Synchronize", lRequest);
            // Below version 15 the only command is the upgrade alert, quoting the version that was
            // sent.
            Assert.Single(lCommands);
            Assert.Contains("your current version is 14.2.0.", (string)lCommands[0]["Command"]);
        }

        [Fact]
        public void BrowserFirstCallSetsTheUUIDCookieAndSyncsUnderIt()
        {
            CookieContainer lCookies = new CookieContainer();
            Dictionary<string, object> lRequest = Request("0", "alice", "secret");
            // With this device ID the server gives the device its own ID in a UUID cookie,
            // starting with the client's address.
            lRequest["ADevice"] = "xxxxxxxxxx";
            JToken lCommands = Server.Call("Synchronize", lRequest, lCookies);
            Assert.Equal("UPDATE WMSetting SET ConnectionSuccessful = 1", Commands(lCommands, "SQLU").Last());
            Cookie lDevice = lCookies.GetCookies(new Uri(Server.BaseUrl))["UUID"];
            Assert.StartsWith("127.0.0.1-", lDevice.Value);
            // The app's next call carries the cookie, and goes out under the same device ID.
            Server.Call("SynchronizeConfirm", new { AVersion = "15.1.3", ADevice = "xxxxxxxxxx", AConfirmationID = "browser" }, lCookies);
            // The confirmation is printed under the cookie's ID, not the sent one, so the server
            // took the device ID from the cookie.
            Assert.Contains("device " + lDevice.Value + ", confirmation browser", FServer.Output);
        }

        [Fact]
        public void InboundDataSetTakesBothArrayShapes()
        {
            Dictionary<string, object> lRow = new Dictionary<string, object> { ["Key"] = "1" };
            // The rows come once as an object array and once as an ArrayList, and both shapes must
            // give the same WMCompany table.
            foreach (object lRows in new object[] { new object[] { lRow }, new ArrayList { lRow } })
            {
                DataSet lDataSet = new Security().GetDataSetFromObject(new Dictionary<string, object> { ["WMCompany"] = lRows }, "15.1.3", "d", "u", "3", "s");
                Assert.Equal("1", lDataSet.Tables["WMCompany"].Rows[0]["Key"]);
            }
        }
    }
}
