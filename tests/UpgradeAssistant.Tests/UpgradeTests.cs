using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace UpgradeAssistant.Tests
{
    // Runs the built program as its users do, in a fresh application-data and temp folder.
    public class UpgradeTests : IDisposable
    {
        private readonly string home = Directory.CreateTempSubdirectory("upgrade").FullName;
        private readonly string db;
        private readonly string config;

        public UpgradeTests()
        {
            db = Path.Combine(home, "TalvaRa", "ReefLogDB.sdf");
            config = Path.Combine(home, "TalvaRa", "Client", "TalvaRaClient.exe.config");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(Path.Combine(home, "TalvaRa", "Client", "TalvaRaClient.exe"), "");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"PhLow\" value=\"7.00\" /></appSettings></configuration>");
        }

        public void Dispose()
        {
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
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private object Query(string sql)
        {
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

        [Fact]
        public void NoDatabaseExits()
        {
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
    }
}
