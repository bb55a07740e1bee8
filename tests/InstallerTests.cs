/*
 * Runs the installer host under Mono against the service program and checks what it leaves in the
 * registry and on disk. A plain install writes the driver's and the service's entries and starts
 * the service. When the driver's entry cannot be written, the install exits with 1 and no service
 * entry remains. Uninstalling with /u removes both entries and the service's dated log files,
 * while other files stay. Registry entries are read through Values as XML, with value elements
 * named by a name attribute.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static HpMss.Tests.Machine;

namespace HpMss.Tests
{
    public class InstallerTests
    {
        private const string Services = "SYSTEM\\CurrentControlSet\\Services\\";

        [Fact]
        public void InstallRegistersTheServiceAndTheDriverThenStartsTheService()
        {
            Describe(Hp, Disk(0x0A1B2C01, "0", "Healthy"));
            // This planted value must be gone after the install (checked below), so the install
            // has to recreate the driver's key rather than add to it.
            Key(Services + "HpMssDriver", "Stale", "yes");
            Tuple<int, string> install = Mono("InstallUtil.exe HpMssService.exe");
            Assert.Equal(0, install.Item1);
            // The numbers come back as strings: Type, Start and ErrorControl each read "1", as
            // InstallDriver writes them.
            Assert.Equal(new[] { "1", "1", "1", "System32\\drivers\\HpMssDriver.sys", "HP MediaSmart Server Driver" },
                new[] { "Type", "Start", "ErrorControl", "ImagePath", "DisplayName" }.Select(name => Value(Services + "HpMssDriver", name)));
            Assert.Null(Value(Services + "HpMssDriver", "Stale"));
            // This is the full path the InstallUtil host resolves from its last argument and
            // passes on as the assemblypath parameter.
            Assert.Equal(Path.Combine(Bin, "HpMssService.exe"), Value(Services + "HpMssService", "ImagePath"));
            // The started service lights the bay, then stops when the installer's input ends.
            Assert.Contains("Disk 1 light: blue\n", install.Item2);
            Assert.Contains("Disk 1 light: off\n", install.Item2);
        }

        [Fact]
        public void InstallFailingOnTheDriverRollsBack()
        {
            Describe(Hp);
            // The driver's entry cannot be written where a file stands in the place of its key.
            string driverKey = KeyDirectory(Services + "HpMssDriver");
            // Any key left by an earlier test is removed first, so that a file can take the key's
            // path.
            if (Directory.Exists(driverKey)) Directory.Delete(driverKey, true);
            Directory.CreateDirectory(Path.GetDirectoryName(driverKey));
            File.WriteAllText(driverKey, "");
            Tuple<int, string> install = Mono("InstallUtil.exe HpMssService.exe");
            // The file goes before the asserts, so that a failing assert cannot leave it behind to
            // break later tests.
            File.Delete(driverKey);
            // Exit code 1 is what the InstallUtil host returns after rolling back a failed
            // installer.
            Assert.Equal(1, install.Item1);
            Assert.Contains("Driver installation failed.", install.Item2);
            // No service entry may remain once the failed install is rolled back.
            Assert.Null(Values(Services + "HpMssService"));
        }

        [Fact]
        public void UninstallRemovesTheDriverTheLogFilesAndTheService()
        {
            Key(Services + "HpMssDriver", "ImagePath", "System32\\drivers\\HpMssDriver.sys");
            Key(Services + "HpMssService", "ImagePath", Path.Combine(Bin, "HpMssService.exe"));
            // The trailing separator matters: every path below is built by appending to target.
            string target = Path.Combine(Bin, "target") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(target + "Log");
            // One file named like the service's daily logs, which must be deleted, beside one that
            // is not, which must be kept.
            File.WriteAllText(target + "Log/HpMssService_2026-01-01.log", "");
            File.WriteAllText(target + "Log/keep.txt", "");
            // /TargetDir reaches the installers' context as the TargetDir parameter, from which
            // the uninstall finds the Log folder.
            Tuple<int, string> uninstall = Mono("InstallUtil.exe /u /TargetDir=" + target + " HpMssService.exe");
            Assert.Equal(0, uninstall.Item1);
            Assert.Null(Values(Services + "HpMssDriver"));
            Assert.Null(Values(Services + "HpMssService"));
            Assert.Equal(new[] { target + "Log/keep.txt" }, Directory.GetFiles(target + "Log"));
        }

        private static string Value(string key, string name)
        {
            // Gives null when the key has no value of that name; SingleOrDefault throws if the
            // name appears twice.
            return Values(key).Elements("value").Where(value => (string)value.Attribute("name") == name).Select(value => value.Value).SingleOrDefault();
        }
    }
}
