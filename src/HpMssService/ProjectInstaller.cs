/*
 * Installs and uninstalls a Windows service together with a kernel driver named HpMssDriver,
 * driving both through DriverManager. Before install, any existing copy of the driver is removed;
 * after install, the driver is registered, and a failure throws InstallException. After commit,
 * the service is started only when hardware detection validates the system. Uninstall and rollback
 * both remove the driver first, and uninstall also clears the service's log files. Overrides that
 * only call their base keep the default installer behaviour.
 */
using System.Collections.Generic;
using System.ServiceProcess;
using System.Collections;
using System.Configuration.Install;
using HpMssDriver;
using System.IO;

namespace HpMssService
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);

            // Removes any driver left from an earlier install before the service files are laid
            // down.
            DriverManager.RemoveDriver("HpMssDriver");
        }

        public override void Install(IDictionary savedState)
        {
            base.Install(savedState);
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            // The driver is installed only after the base step has laid down the service, and its
            // path is relative to the system root. The thrown InstallException fails the whole
            // install.
            base.OnAfterInstall(savedState);

            // Install driver
            if (!DriverManager.InstallDriver("HpMssDriver", "HP MediaSmart Server Driver", @"System32\drivers\HpMssDriver.sys"))
                throw new InstallException("Driver installation failed.");
        }

        protected override void OnCommitting(IDictionary savedState)
        {
            base.OnCommitting(savedState);
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
        }

        protected override void OnCommitted(IDictionary savedState)
        {
            base.OnCommitted(savedState);

            // Start the service if there is an HP MSS device.
            HpMssService.SystemInfo systemInfo = HpMssService.GetSystemInfo(HpMssService.HardwareDetectionMode.Auto);
            // Without a validated device, the service stays installed but is not started. Start
            // only sends the request and does not wait for the service to reach the running state.
            if (systemInfo.IsValidated)
            {
                ServiceController controller = new ServiceController(serviceInstaller.ServiceName);
                controller.Start();
            }
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            // The driver is removed before the log files are deleted, so a failed log cleanup
            // cannot leave the driver behind.
            base.OnBeforeUninstall(savedState);

            // Remove driver
            DriverManager.RemoveDriver("HpMssDriver");

            // Delete log files
            DeleteLogFiles();
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
        }

        protected override void OnAfterUninstall(IDictionary savedState)
        {
            base.OnAfterUninstall(savedState);
        }

        protected override void OnBeforeRollback(IDictionary savedState)
        {
            // This mirrors OnBeforeInstall, so a rolled-back install leaves no driver registered.
            base.OnBeforeRollback(savedState);

            // Remove driver
            DriverManager.RemoveDriver("HpMssDriver");
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        protected override void OnAfterRollback(IDictionary savedState)
        {
            base.OnAfterRollback(savedState);
        }

        /// <summary>
        /// TargetDir is expected to end with a separator. Every failure is ignored, so uninstall
        /// never fails because of leftover or locked log files.
        /// </summary>
        private void DeleteLogFiles()
        {
            try
            {
                // Only files matching *.log directly in the Log folder are deleted; subfolders and
                // other files remain.
                string[] files = Directory.GetFiles(Context.Parameters["TargetDir"] + "Log", "*.log");
                foreach (string file in files)
                    try { File.Delete(file); } catch { }
            }
            catch { }
        }
    }
}
