/*
 * Upgrades a 2.0 database and client config to 2.1. Upgrade saves the database path in the static
 * dbPath and then runs three steps in a fixed order. First it applies the embedded sql_2_1 script
 * batch by batch. Next it copies the eight relay names from the client's config file into the
 * RelayBoxes row with BoxId 1 and deletes them from the file. Last it resets the temperature and
 * pH notification settings. The first exception skips all later steps and makes Upgrade return
 * false.
 */
using System;
using System.Data.SqlServerCe;
using System.Threading;
using System.Data;
using System.Configuration;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;

namespace UpgradeAssistant
{
    static class UpgradeTo21
    {
        /// <summary>
        /// Upgrade sets this field, and UpgradeDB and CopyExistingRelayInfoToDB read it, so those
        /// helpers rely on Upgrade having set it first.
        /// </summary>
        static string dbPath = "";
        internal static bool Upgrade(string dbLocation)
        {
            try
            {
                dbPath = dbLocation;
                Console.WriteLine("Upgrading to 2.1...");
                Thread.Sleep(2250);
                Console.WriteLine("Updating Database...");
                UpgradeDB();
                Console.WriteLine("Database Update Complete.");
                System.Threading.Thread.Sleep(2250);
                Console.WriteLine("Copying Existing Configuraiton Settings to Database...");
                CopyExistingRelayInfoToDB();
                Console.WriteLine("Configuration Copied.");
                System.Threading.Thread.Sleep(2250);
                Console.WriteLine("Updating Client Configuration File...");
                UpdateClientAppConfig();
                Console.WriteLine("Update to 2.1 Complete!");
                Thread.Sleep(3000);                
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR DURING UPGRADE!");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                // Waits for Enter so the error stays on screen, then returns false, which makes
                // Program skip the 2.2 step.
                Console.ReadLine();
                return false;
            }
        }

        static void UpdateClientAppConfig()
        {            
            // OpenExeConfiguration takes the executable's path and opens the matching .exe.config
            // file next to it.
            string myFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalvaRa", "Client", "TalvaRaClient.exe");
            Configuration config = ConfigurationManager.OpenExeConfiguration(myFile);
            // Each key is removed before it is added, so it ends up with exactly the new value
            // whether or not it was present. The three TempN flags and NotifyPh become false, with
            // PhLow 7.50 and PhHigh 8.50.
            config.AppSettings.Settings.Remove("Temp1UpperRange");
            config.AppSettings.Settings.Remove("Temp2UpperRange");
            config.AppSettings.Settings.Remove("Temp3UpperRange");
            config.AppSettings.Settings.Remove("NotifyPh");
            config.AppSettings.Settings.Remove("PhLow");
            config.AppSettings.Settings.Remove("PhHigh");
            config.AppSettings.Settings.Add("Temp1UpperRange", "false");
            config.AppSettings.Settings.Add("Temp2UpperRange", "false");
            config.AppSettings.Settings.Add("Temp3UpperRange", "false");
            config.AppSettings.Settings.Add("NotifyPh", "false");
            config.AppSettings.Settings.Add("PhLow", "7.50");
            config.AppSettings.Settings.Add("PhHigh", "8.50");   
            // Nothing is written to the file until Save, so an exception in an earlier step leaves
            // the file as it was.
            config.Save(); 
        }

        static void UpgradeDB()
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            // The script is an embedded resource named after the assembly. If the name matches no
            // resource, the stream is null and the StreamReader constructor throws.
            Stream _textStream = _assembly.GetManifestResourceStream(_assembly.GetName().Name + ".sql_2_1.txt");
            StreamReader reader = new StreamReader(_textStream);
            string sql = reader.ReadToEnd();
            using (SqlCeConnection conn = new SqlCeConnection("DataSource = " + dbPath))
            {
                // Splits the script into batches at lines that start with optional whitespace and
                // GO in any case; the rest of that line is dropped. For example, "CREATE TABLE A
                // (Id int)", then a GO line, then "INSERT INTO A VALUES (1)" yields two batches.
                // Each batch is executed as its own command, since SQL Server Compact runs one
                // statement per command.
                Regex breakRegex = new Regex(@"^(\s|\t)*go(\s\t)?.*", RegexOptions.IgnoreCase | RegexOptions.Multiline);

                conn.Open();                
                foreach (string _batch in breakRegex.Split(sql))
                {
                    string batch = _batch.Trim();
                    // Blank pieces trim to empty and are skipped. These include any text after the
                    // last GO and the whitespace that the pattern's capture groups add to the
                    // Split result.
                    if (!String.IsNullOrEmpty(batch))
                    {
                        using (SqlCeCommand cmd = new SqlCeCommand(batch, conn))
                        {
                            cmd.CommandType = CommandType.Text;
                            // Batches run in script order on one open connection. An exception
                            // stops at the failing batch and propagates to Upgrade.
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }          
        }

        static void CopyExistingRelayInfoToDB()
        {
            string myFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalvaRa", "Client", "TalvaRaClient.exe");
            Configuration config = ConfigurationManager.OpenExeConfiguration(myFile);

            // Insert into database for each relay
            using (SqlCeConnection conn = new SqlCeConnection("DataSource = " + dbPath))
            {
                conn.Open();                
                using (SqlCeCommand cmd = new SqlCeCommand())
                {
                    cmd.Connection = conn;
                    // One command and one @name parameter are reused for all eight updates, with
                    // only the text and value changing between calls. Every update targets the row
                    // with BoxId 1.
                    cmd.Parameters.Add("@name", SqlDbType.NVarChar);

                    cmd.CommandText = "Update RelayBoxes SET Relay1Name = @name WHERE BoxId = 1";
                    // If a RelayN key is missing, the indexer returns null and reading Value
                    // throws. That ends the upgrade through Upgrade's catch before any key is
                    // removed from the file.
                    cmd.Parameters["@name"].Value = config.AppSettings.Settings["Relay1"].Value.ToString();
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "Update RelayBoxes SET Relay2Name = @name WHERE BoxId = 1";
                    cmd.Parameters["@name"].Value = config.AppSettings.Settings["Relay2"].Value.ToString();
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "Update RelayBoxes SET Relay3Name = @name WHERE BoxId = 1";
                    cmd.Parameters["@name"].Value = config.AppSettings.Settings["Relay3"].Value.ToString();
                    cmd.ExecuteNonQuery();                    

                    cmd.CommandText = "Update RelayBoxes SET Relay4Name = @name WHERE BoxId = 1";
                    cmd.Parameters["@name"].Value = config.AppSettings.Settings["Relay4"].Value.ToString();
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "Update RelayBoxes SET Relay5Name = @name WHERE BoxId = 1";
                    cmd.Parameters["@name"].Value = config.AppSettings.Settings["Relay5"].Value.ToString();
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "Update RelayBoxes SET Relay6Name = @name WHERE BoxId = 1";
                    cmd.Parameters["@name"].Value = config.AppSettings.Settings["Relay6"].Value.ToString();
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "Update RelayBoxes SET Relay7Name = @name WHERE BoxId = 1";
                    cmd.Parameters["@name"].Value = config.AppSettings.Settings["Relay7"].Value.ToString();
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "Update RelayBoxes SET Relay8Name = @name WHERE BoxId = 1";
                    cmd.Parameters["@name"].Value = config.AppSettings.Settings["Relay8"].Value.ToString();
                    cmd.ExecuteNonQuery();
                }
            }

            // Remove from the config values in config file
            config.AppSettings.Settings.Remove("Relay1");
            config.AppSettings.Settings.Remove("Relay2");
            config.AppSettings.Settings.Remove("Relay3");
            config.AppSettings.Settings.Remove("Relay4");
            config.AppSettings.Settings.Remove("Relay5");
            config.AppSettings.Settings.Remove("Relay6");
            config.AppSettings.Settings.Remove("Relay7");
            config.AppSettings.Settings.Remove("Relay8");            
            // The relay keys leave the file only after all eight updates succeed, since Save is
            // reached only then.
            config.Save();
        }
    }
}
