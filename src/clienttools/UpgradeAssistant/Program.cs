/*
 * Reads the schema version stored in the local database, stops the logger service if it is
 * running, applies the needed upgrade steps in order, and then restarts the service. The database
 * path is computed once and passed to UpgradeTo21 and UpgradeTo22. Each of those runs its embedded
 * SQL script and rewrites the client's config file. A 2.0 database gets both steps, a 2.1 database
 * only the second, and a 2.2 database none.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Threading;
using System.ServiceProcess;

namespace UpgradeAssistant
{
    class Program
    {
        /// <summary>
        /// The database file lives under the current user's roaming application data folder, and
        /// Main exits early if it does not exist.
        /// </summary>
        static string dbLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalvaRa", "ReefLogDB.sdf");

        static void Main(string[] args)
        {
            CurrentClientVersion ClientVersion = CurrentClientVersion.nothing;

            bool ServiceRunning = false;

            if (File.Exists(dbLocation))
            {
                Console.WriteLine("Found Database @: " + dbLocation);
            }
            else
            {                              
                Console.WriteLine("Cannot find database file.  Exiting...");
                Thread.Sleep(3500);
                return;
            }                      

            System.Threading.Thread.Sleep(1000);

            // Get current database version from database
            using (SqlCeConnection conn = new SqlCeConnection("DataSource = " + dbLocation))
            {
                conn.Open();
                string sql_v = "Select Version from RAVersion";
                using (SqlCeCommand cmd = new SqlCeCommand(sql_v, conn))
                {
                    try
                    {
                        object o = cmd.ExecuteScalar();
                        // Any version string other than 2.1 or 2.2 leaves ClientVersion at
                        // nothing, so the upgrade switch below then does nothing.
                        switch(o.ToString())
                        {
                            case "2.1":
                                ClientVersion = CurrentClientVersion.Version21;
                                break;
                            case "2.2":
                                ClientVersion = CurrentClientVersion.Version22;
                                break;                                
                        }
                        conn.Close();
                    }
                    catch (SqlCeException)
                    {
                        // A SqlCeException from the version query is treated as a 2.0 database,
                        // which later gets both upgrade steps.
                        ClientVersion = CurrentClientVersion.Version20;
                    }
                }
            }

            // Stop TalvaRaLogger Service (if running)            
            foreach (ServiceController sc in ServiceController.GetServices())
            {                
                // Only a running service is stopped, and the wait completes before any upgrade
                // starts. The flag records the stop so that the restart below happens only for a
                // service this program stopped.
                if (sc.ServiceName == "TalvaRaLogger" && sc.Status == ServiceControllerStatus.Running)
                {
                    ServiceRunning = true;
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }

            // Perform Update
            switch (ClientVersion)
            {
                case CurrentClientVersion.Version20:
                    // The 2.2 step runs only if the 2.1 step reported success. On failure, nothing
                    // further is applied.
                    if (UpgradeTo21.Upgrade(dbLocation))
                    {
                        UpgradeTo22.Upgrade(dbLocation);
                    }
                    break;
                case CurrentClientVersion.Version21:
                    UpgradeTo22.Upgrade(dbLocation);
                    break;
                case CurrentClientVersion.Version22:
                    Console.WriteLine("Nothing to upgrade, database already at current version");
                    Thread.Sleep(5600);
                    break;
            }

            // Restart TalvaRaLogger Service (if previously running)            
            if (ServiceRunning)
            {
                ServiceController sc = new ServiceController("TalvaRaLogger");
                // The status is read again so that Start is called only on a service that is still
                // stopped.
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running);
                }
            }
        }

        private enum CurrentClientVersion
        {
            /// <summary>
            /// This is the starting value, kept when the stored version string matches no known
            /// case.
            /// </summary>
            nothing,
            Version20,
            Version21,
            Version22            
        }
    }
}
