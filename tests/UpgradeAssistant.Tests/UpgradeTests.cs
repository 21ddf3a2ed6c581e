/*
 * Runs the built UpgradeAssistant as a child process against a fresh temporary home folder, then
 * checks its console output and the SQLite database, client config and service status file it
 * leaves. The constructor lays out that folder, and Run points the program's application-data and
 * temp paths at it. Query and Setting read the results back, and Dispose removes everything. xUnit
 * builds a new instance for each test, so each test gets its own folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace UpgradeAssistant.Tests
{
    // Runs the built program as its users do, in a fresh application-data and temp folder.
    public class UpgradeTests : IDisposable
    {
        /// <summary>
        /// Every path below hangs off this uniquely named folder.
        /// </summary>
        private readonly string home = Directory.CreateTempSubdirectory("upgrade").FullName;
        private readonly string db;
        private readonly string config;
        private readonly string service;

        public UpgradeTests()
        {
            db = Path.Combine(home, "TalvaRa", "ReefLogDB.sdf");
            config = Path.Combine(home, "TalvaRa", "Client", "TalvaRaClient.exe.config");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(Path.Combine(home, "TalvaRa", "Client", "TalvaRaClient.exe"), "");
            // The default config holds only PhLow 7.00, so a test can tell whether an upgrade
            // rewrote that value.
            File.WriteAllText(config, "<configuration><appSettings><add key=\"PhLow\" value=\"7.00\" /></appSettings></configuration>");
            // This matches the ServiceController stub, because with TMPDIR set to home its folder
            // is home/services. The status file exists only in tests that write one.
            service = Path.Combine(home, "services", "TalvaRaLogger");
            Directory.CreateDirectory(Path.GetDirectoryName(service));
        }

        public void Dispose()
        {
            // Pooled connections from Query could keep the database file open and block the
            // delete.
            SqliteConnection.ClearAllPools();
            Directory.Delete(home, true);
        }

        private string Run()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "UpgradeAssistant.dll"));
            start.Environment["XDG_CONFIG_HOME"] = home;
            start.Environment["TMPDIR"] = home;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Closing input makes any read by the child get end of stream instead of waiting
                // forever.
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full pipe cannot stall the
                // child while the test waits.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private object Query(string sql)
        {
            // Microsoft.Data.Sqlite creates a missing file on open, so CreateDatabase also creates
            // the database.
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + db))
            {
                conn.Open();
                using (SqliteCommand cmd = new SqliteCommand(sql, conn))
                {
                    return cmd.ExecuteScalar();
                }
            }
        }

        private void CreateDatabase(string version)
        {
            Query("CREATE TABLE RAVersion (Version nvarchar(10))");
            Query("INSERT INTO RAVersion (Version) VALUES ('" + version + "')");
        }

        private string Setting(string key)
        {
            // Gives null when the key is absent; SingleOrDefault throws if the key appears twice.
            return XDocument.Load(config).Descendants("add").Where(add => (string)add.Attribute("key") == key).Select(add => (string)add.Attribute("value")).SingleOrDefault();
        }

        [Fact]
        public void NoDatabaseExits()
        {
            // Nothing has created the database file in this test.
            Assert.Contains("Cannot find database file.  Exiting...", Run());
        }

        [Fact]
        public void DatabaseAt22IsLeftAsItIs()
        {
            CreateDatabase("2.2");
            string configBefore = File.ReadAllText(config);

            string output = Run();

            Assert.Contains("Found Database @: " + db, output);
            Assert.Contains("Nothing to upgrade, database already at current version", output);
            Assert.Equal("2.2", Query("SELECT Version FROM RAVersion"));
            Assert.Equal(configBefore, File.ReadAllText(config));
        }

        [Fact]
        public void Database20IsUpgradedTo22WithRelayNamesMovedIn()
        {
            // SQLite opens an empty file as a database with no tables. The output checks show the
            // program upgrading it through 2.1 and 2.2.
            File.WriteAllText(db, "");
            string relays = "";
            // Writes Relay1..Relay8 with values "Outlet 1".."Outlet 8". This config replaces the
            // default, so PhLow starts absent.
            for (int i = 1; i <= 8; i++)
            {
                relays += "<add key=\"Relay" + i + "\" value=\"Outlet " + i + "\" />";
            }
            File.WriteAllText(config, "<configuration><appSettings>" + relays + "</appSettings></configuration>");
            File.WriteAllText(service, "Running");

            string output = Run();

            Assert.Contains("Update to 2.1 Complete!", output);
            Assert.Contains("Update to 2.2 Complete!", output);
            Assert.Equal("2.2", Query("SELECT Version FROM RAVersion"));
            for (int i = 1; i <= 8; i++)
            {
                Assert.Equal("Outlet " + i, Query("SELECT Relay" + i + "Name FROM RelayBoxes WHERE BoxId = 1"));
                Assert.Null(Setting("Relay" + i));
            }
            // This config had no PhLow or PhHigh, so these values can only come from the upgrade.
            Assert.Equal("7.50", Setting("PhLow"));
            Assert.Equal("8.50", Setting("PhHigh"));
            Assert.Equal("2.2", Setting("ClientVersion"));
            Assert.Equal("true", Setting("ShowATO"));
            Assert.Equal("Running", File.ReadAllText(service));
        }

        [Fact]
        public void Database21IsUpgradedTo22Only()
        {
            CreateDatabase("2.1");
            File.WriteAllText(service, "Stopped");

            string output = Run();

            Assert.DoesNotContain("Upgrading to 2.1...", output);
            Assert.Contains("Update to 2.2 Complete!", output);
            Assert.Equal("2.2", Query("SELECT Version FROM RAVersion"));
            Assert.Equal("2.2", Setting("ClientVersion"));
            // PhLow keeps 7.00 from the constructor's config, which shows that the 2.2 step alone
            // leaves it.
            Assert.Equal("7.00", Setting("PhLow"));
            Assert.Equal("Stopped", File.ReadAllText(service));
        }

        [Fact]
        public void MissingRelayNameStopsTheUpgrade()
        {
            // The default config has no Relay keys, so the relay move has nothing to read.
            File.WriteAllText(db, "");

            string output = Run();

            Assert.Contains("ERROR DURING UPGRADE!", output);
            Assert.DoesNotContain("Upgrading to 2.2...", output);
            // Query throws if RAVersion is missing, so this passes only if the table exists and
            // its first row is not 2.2.
            Assert.NotEqual("2.2", Query("SELECT Version FROM RAVersion"));
        }
    }
}
