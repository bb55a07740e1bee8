using System;
using Microsoft.Win32;
using Diagnostics;

namespace HpMssDriver
{
    // Installs and removes the kernel driver's service entry.
    public static class DriverManager
    {
        private const string ServicesKey = "SYSTEM\\CurrentControlSet\\Services\\";

        // Registers a kernel driver started by the system. Returns false, with the error logged,
        // when the entry cannot be written.
        public static bool InstallDriver(string serviceName, string displayName, string imagePath)
        {
            try
            {
                using (RegistryKey driverKey = Registry.LocalMachine.CreateSubKey(ServicesKey + serviceName))
                {
                    driverKey.SetValue("Type", 1);          // SERVICE_KERNEL_DRIVER
                    driverKey.SetValue("Start", 1);         // SERVICE_SYSTEM_START
                    driverKey.SetValue("ErrorControl", 1);  // SERVICE_ERROR_NORMAL
                    driverKey.SetValue("ImagePath", imagePath);
                    driverKey.SetValue("DisplayName", displayName);
                }
                Log.WriteFormat(Log.Level.Info, "Driver {0} installed.", serviceName);
                return true;
            }
            catch (Exception e)
            {
                Log.Write("Driver installation failed.", e, Log.Level.Error);
                return false;
            }
        }

        // Deletes the driver's service entry when present.
        public static void RemoveDriver(string serviceName)
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + serviceName, false);
        }
    }
}
