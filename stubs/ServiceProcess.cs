// Stand-in for the Windows service manager (System.ServiceProcess), which is not here.
// A service is a file named after it in the folder "services" under the temp folder;
// its text is the service's status, Running or Stopped.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        private static readonly string folder = Path.Combine(Path.GetTempPath(), "services");
        private readonly string statusFile;

        public ServiceController(string name)
        {
            ServiceName = name;
            statusFile = Path.Combine(folder, name);
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            // Reads the file on every get, unlike the real class, which caches status until
            // Refresh.
            get { return Enum.Parse<ServiceControllerStatus>(File.ReadAllText(statusFile).Trim()); }
        }

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(folder))
            {
                return new ServiceController[0];
            }
            return Directory.GetFiles(folder).Select(file => new ServiceController(Path.GetFileName(file))).ToArray();
        }

        public void Stop()
        {
            File.WriteAllText(statusFile, ServiceControllerStatus.Stopped.ToString());
        }

        public void Start()
        {
            File.WriteAllText(statusFile, ServiceControllerStatus.Running.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                Thread.Sleep(250);
            }
        }
    }
}
