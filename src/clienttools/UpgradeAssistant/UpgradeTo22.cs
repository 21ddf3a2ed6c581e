/*
 * Upgrades a 2.1 database and client config to 2.2. Upgrade stores the database path in the static
 * dbPath, runs the embedded sql_2_2 script batch by batch, and then resets six app settings,
 * including ClientVersion set to 2.2. Unlike the 2.1 step, it returns nothing, so Program
 * continues the same way whether it succeeded or not. Errors are printed and wait for Enter.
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
    class UpgradeTo22
    {
        /// <summary>
        /// Upgrade writes this field before UpgradeDB reads it.
        /// </summary>
        static string dbPath = "";
        internal static void Upgrade(string dbLocation)
        {
            try
            {
                dbPath = dbLocation;
                Console.WriteLine("\r\nUpgrading to 2.2...");
                Thread.Sleep(2250);                
                Console.WriteLine("Updating Database...");
                UpgradeDB();
                Console.WriteLine("Database Update Complete.");
                Thread.Sleep(2250);
                Console.WriteLine("Updating Client Configuration File...");
                UpdateClientAppConfig();
                Console.WriteLine("Update to 2.2 Complete!");
                Thread.Sleep(3000);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR DURING UPGRADE!");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                // Waits for Enter so the error stays readable. Control then returns to Program,
                // which still restarts a service it stopped.
                Console.ReadLine();
            }
        }

        static void UpgradeDB()
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            Stream _textStream = _assembly.GetManifestResourceStream(_assembly.GetName().Name + ".sql_2_2.txt");
            StreamReader reader = new StreamReader(_textStream);
            string sql = reader.ReadToEnd();
            using (SqlCeConnection conn = new SqlCeConnection("DataSource = " + dbPath))
            {
                // Uses the same batching as the 2.1 step: lines starting with GO separate batches,
                // the rest of a GO line is dropped, and empty pieces are skipped.
                Regex breakRegex = new Regex(@"^(\s|\t)*go(\s\t)?.*", RegexOptions.IgnoreCase |  RegexOptions.Multiline);

                conn.Open();
                foreach (string _batch in breakRegex.Split(sql))
                {
                    string batch = _batch.Trim();
                    if (!String.IsNullOrEmpty(batch))
                    {
                        using (SqlCeCommand cmd = new SqlCeCommand(batch, conn))
                        {
                            cmd.CommandType = CommandType.Text;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        static void UpdateClientAppConfig()
        {
            string myFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalvaRa", "Client", "TalvaRaClient.exe");
            Configuration config = ConfigurationManager.OpenExeConfiguration(myFile);
            // Removing before adding makes each key end with exactly the given value.
            // ClientVersion is the config file's own version key, separate from the RAVersion
            // table that Program reads.
            config.AppSettings.Settings.Remove("IsFarenheit");
            config.AppSettings.Settings.Add("IsFarenheit", "true");
            config.AppSettings.Settings.Remove("SplitGraph");
            config.AppSettings.Settings.Add("SplitGraph", "false");
            config.AppSettings.Settings.Remove("MemoryMapFileName");
            config.AppSettings.Settings.Add("MemoryMapFileName", "RAMemory.ini");
            config.AppSettings.Settings.Remove("ClientVersion");
            config.AppSettings.Settings.Add("ClientVersion", "2.2");
            config.AppSettings.Settings.Remove("ShowATO");
            config.AppSettings.Settings.Add("ShowATO", "true");
            config.AppSettings.Settings.Remove("ShowPWM");
            config.AppSettings.Settings.Add("ShowPWM", "true");
            // Save writes all six changes together, and only after UpgradeDB has finished without
            // an exception.
            config.Save();
        }
    }
}
