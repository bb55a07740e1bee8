// Stand-in for the .NET Framework's service installers and ServiceController. The service
// database is kept where Windows keeps it, HKLM\SYSTEM\CurrentControlSet\Services, in Mono's
// registry.
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceAccount { LocalService, NetworkService, LocalSystem, User }

    public enum ServiceStartMode { Boot, System, Automatic, Manual, Disabled }

    public class ServiceProcessInstaller : Installer
    {
        /// <summary>
        /// The account and credentials are never written to the service entry here; the .NET
        /// Framework's installer has the service run under them.
        /// </summary>
        public ServiceAccount Account { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ServiceInstaller : Installer
    {
        internal const string ServicesKey = "SYSTEM\\CurrentControlSet\\Services\\";

        public string ServiceName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public ServiceStartMode StartType { get; set; }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            // An existing entry is overwritten here, whereas the .NET Framework's installer
            // creates the service through the service control manager and fails when it already
            // exists.
            using (RegistryKey serviceKey = Registry.LocalMachine.CreateSubKey(ServicesKey + ServiceName))
            {
                serviceKey.SetValue("Type", 0x10);  // SERVICE_WIN32_OWN_PROCESS
                serviceKey.SetValue("Start", (int)StartType);
                serviceKey.SetValue("ImagePath", Context.Parameters["assemblypath"]);
                serviceKey.SetValue("DisplayName", DisplayName);
                serviceKey.SetValue("Description", Description);
            }
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + ServiceName, false);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + ServiceName, false);
        }
    }

    public class ServiceController
    {
        private readonly string _serviceName;

        public ServiceController(string name)
        {
            _serviceName = name;
        }

        // Starts the program registered for the service under Mono. Its control requests come
        // from the starter's pipe, which ends, and so stops the service, when the starter exits.
        public void Start()
        {
            using (RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(ServiceInstaller.ServicesKey + _serviceName))
            {
                if (serviceKey == null)
                    throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", _serviceName));
                ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + serviceKey.GetValue("ImagePath") + "\"");
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardInput = true;
                Process.Start(startInfo);
            }
        }
    }
}
