using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using HpMssDriver;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HpMss.Tests
{
    // The machine under test: its description (machine.xml beside the stand-ins), its registry,
    // the settings of an application domain and the programs of the build.
    internal static class Machine
    {
        internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        internal const string Hp = "<MS_SystemInformation SystemManufacturer='HP' SystemProductName='MediaSmart Server' SystemFamily='EX48X' />";

        private static readonly string Registry = Path.Combine(Bin, "test-registry");

        static Machine()
        {
            if (Directory.Exists(Registry)) Directory.Delete(Registry, true);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
        }

        internal static void Describe(string system, params string[] disks)
        {
            File.WriteAllText(Path.Combine(Bin, "machine.xml"), "<Machine>" + system + string.Concat(disks) + "</Machine>");
        }

        // A disk with its WMI drive, and the bay of its device in the registry (null: none).
        internal static string Disk(uint signature, string location, string status)
        {
            string pnpDeviceId = "IDE\\DISK" + signature + "\\0";
            Key("SYSTEM\\CurrentControlSet\\Enum\\" + pnpDeviceId, location == null ? new string[0] : new[] { "LocationInformation", location });
            return Drive(signature, pnpDeviceId) + string.Format("<Disk DiskGuid='{0}' FriendlyName='Disk {1}' CurrentStatus='{2}' />",
                new Guid(unchecked((int)signature), 0, 0, new byte[8]), signature, status);
        }

        // Writes a key of HKLM with these string values (name, value, ...) into Mono's registry
        // folder; the test process leaves Mono's registry itself, which keeps what it read.
        internal static void Key(string key, params string[] values)
        {
            string directory = KeyDirectory(key);
            Directory.CreateDirectory(directory);
            XElement valuesElement = new XElement("values");
            for (int i = 0; i < values.Length; i += 2)
                valuesElement.Add(new XElement("value", new XAttribute("name", values[i]), new XAttribute("type", "string"), values[i + 1]));
            valuesElement.Save(Path.Combine(directory, "values.xml"));
        }

        // The values of a key of HKLM in Mono's registry folder, null when there is no such key.
        internal static XElement Values(string key)
        {
            string values = Path.Combine(KeyDirectory(key), "values.xml");
            return File.Exists(values) ? XElement.Load(values) : null;
        }

        // The folder of a key of HKLM in Mono's registry folder.
        internal static string KeyDirectory(string key)
        {
            return Path.Combine(Registry, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
        }

        internal static string Drive(uint signature, string pnpDeviceId)
        {
            return string.Format("<Win32_DiskDrive Signature='{0}' PNPDeviceID='{1}' />", signature, pnpDeviceId);
        }

        // An application domain of its own, with these settings (key, value, ...) in its configuration.
        internal static AppDomain Domain(params string[] settings)
        {
            XElement appSettings = new XElement("appSettings");
            for (int i = 0; i < settings.Length; i += 2)
                appSettings.Add(new XElement("add", new XAttribute("key", settings[i]), new XAttribute("value", settings[i + 1])));
            string configuration = Path.Combine(Bin, "domain" + ++_domains + ".config");
            new XElement("configuration", appSettings).Save(configuration);
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = Bin;
            setup.ConfigurationFile = configuration;
            return AppDomain.CreateDomain(configuration, null, setup);
        }

        private static int _domains;

        // Runs a program of the build under Mono; returns its exit code and output.
        internal static Tuple<int, string> Mono(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.WorkingDirectory = Bin;
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }
    }

    // The service run by ServiceBase.Run in an application domain of its own, with its settings
    // and a light device as at power-on; its control requests come from the test.
    internal sealed class Service : IDisposable
    {
        private readonly AppDomain _domain;
        private readonly ControlRequests _requests;

        internal Service(string hardwareDetectionMode = "Auto", string ledBrightnessLevel = "5")
        {
            _domain = Machine.Domain("HardwareDetectionMode", hardwareDetectionMode, "LedBrightnessLevel", ledBrightnessLevel,
                "Log.Level", "Verbose", "Log.Path", Path.Combine(Machine.Bin, "HpMss.Tests"));
            _requests = (ControlRequests)_domain.CreateInstanceAndUnwrap(typeof(ControlRequests).Assembly.FullName, typeof(ControlRequests).FullName);
            _requests.Run();
        }

        // Sends a control request and waits until the service has handled it.
        internal void Send(string request)
        {
            _requests.Send(request);
        }

        // Lights: 0 health, 1 to 4 disks (bit 0 blue, bit 1 red, bit 2 blinking), 5 brightness.
        internal byte[] Lights(params int[] registers)
        {
            return _requests.Lights(registers);
        }

        public void Dispose()
        {
            AppDomain.Unload(_domain);
        }
    }

    public sealed class ControlRequests : TextReader
    {
        private readonly BlockingCollection<string> _requests = new BlockingCollection<string>();
        private readonly SemaphoreSlim _reading = new SemaphoreSlim(0);
        private Task _run;

        public void Run()
        {
            Console.SetIn(this);
            ServiceBase service = new HpMssService.HpMssService();
            _run = Task.Run(() => ServiceBase.Run(new[] { service }));
            Idle();
        }

        public override string ReadLine()
        {
            _reading.Release();
            return _requests.Take();
        }

        public void Send(string request)
        {
            _requests.Add(request);
            if (request != "stop" && request != "shutdown") Idle();
            else if (!_run.Wait(10000)) throw new TimeoutException(request);
        }

        public byte[] Lights(int[] registers)
        {
            Device device = Device.Open("HPEX48x");
            return registers.Select(register => device.Read(register)).ToArray();
        }

        private void Idle()
        {
            int handled = Task.WaitAny(new[] { _reading.WaitAsync(), _run }, 10000);
            if (_run.IsFaulted) throw _run.Exception.InnerException;
            if (handled != 0) throw new TimeoutException("The service did not read its next control request.");
        }
    }
}
