/*
 * Tests of the HP light service: each one writes the machine description with Describe, starts the
 * service in its own application domain through Service (or as a Mono process), sends control
 * requests and reads the light registers back. Registers 0 to 5 are health, the four bays and
 * brightness; a light value combines bit 0 blue, bit 1 red and bit 2 blinking. The tests share
 * machine.xml and the registry folder and run one at a time, so each one describes the machine
 * before starting the service.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;
using static HpMss.Tests.Machine;

namespace HpMss.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Three disks in bays 0, 1 and 2, read as registers 1, 2 and 3; the unhealthy one sits in
        /// bay 1.
        /// </summary>
        private static string[] SampleDisks
        {
            get { return new[] { Disk(0x0A1B2C01, "0", "Healthy"), Disk(0x0A1B2C02, "1", "Unhealthy"), Disk(0x0A1B2C03, "2", "Healthy") }; }
        }

        [Fact]
        public void StartAsServiceLightsHealthAndBaysFromDiskStatus()
        {
            Describe(Hp, SampleDisks);
            using (Service service = new Service(ledBrightnessLevel: "3"))
            {
                // Health 1 is blue; bay 1 unhealthy gives 5 (1 blue + 4 blinking); register 4 has
                // no disk, so 0; brightness 3 comes from the setting.
                Assert.Equal(new byte[] { 1, 1, 5, 1, 0, 3 }, service.Lights(0, 1, 2, 3, 4, 5));
                service.Send("stop");
                // After stop, health reads 5, blue and blinking, and every bay is off.
                Assert.Equal(new byte[] { 5, 0, 0, 0, 0 }, service.Lights(0, 1, 2, 3, 4));
            }
        }

        [Fact]
        public void RunOptionStartsInTheCurrentProcess()
        {
            Describe(Hp, SampleDisks);
            // Runs the service executable in the current process instead of as a service,
            // reporting its lights as text.
            Tuple<int, string> run = Mono("HpMssService.exe -run");
            Assert.Equal(0, run.Item1);
            // The newline shows the health light is plain blue, without blinking.
            Assert.Contains("Health light: blue\n", run.Item2);
            Assert.Contains("Disk 2 light: blue, blinking", run.Item2);
            Assert.Contains("Disk 3 light: blue", run.Item2);
        }

        [Fact]
        public void DiskChangesUpdateTheirBayLights()
        {
            Describe(Hp, SampleDisks);
            using (Service service = new Service())
            {
                Describe(Hp, Disk(0x0A1B2C01, "0", "Healthy"), Disk(0x0A1B2C02, "1", "Healthy"), Disk(0x0A1B2C04, "3", "Ignored"));
                // The service notices the new description by itself, so the test polls for up to 5
                // seconds: bay 2 is gone (0) and Ignored in bay 3 gives 5.
                Assert.True(SpinWait.SpinUntil(() => service.Lights(1, 2, 3, 4).SequenceEqual(new byte[] { 1, 1, 0, 5 }), 5000));
            }
        }

        [Fact]
        public void PowerEventsStopAndRestartMonitoring()
        {
            Describe(Hp, SampleDisks);
            using (Service service = new Service())
            {
                service.Send("Suspend");
                // Suspend leaves the lights as stop does.
                Assert.Equal(new byte[] { 5, 0, 0, 0 }, service.Lights(0, 1, 2, 3));
                service.Send("ResumeAutomatic");
                Assert.Equal(new byte[] { 1, 1, 5, 1 }, service.Lights(0, 1, 2, 3));
                // A ResumeAutomatic with no Suspend before it leaves monitoring as it is.
                service.Send("ResumeAutomatic");
                // ResumeCritical likewise leaves monitoring running.
                service.Send("ResumeCritical");
                Assert.Equal(new byte[] { 1, 1, 5, 1 }, service.Lights(0, 1, 2, 3));
                service.Send("stop");
                Assert.Equal(new byte[] { 5 }, service.Lights(0));
            }
        }

        [Fact]
        public void ShutdownTurnsTheLightsOff()
        {
            Describe(Hp, SampleDisks);
            using (Service service = new Service())
            {
                // Send waits for ServiceBase.Run to return for shutdown as for stop.
                service.Send("shutdown");
                Assert.Equal(new byte[] { 5, 0, 0, 0 }, service.Lights(0, 1, 2, 3));
            }
        }

        /// <summary>
        /// Healthy statuses give blue (1), failing ones blue blinking (5), Missing no light.
        /// </summary>
        [Theory]
        [InlineData("Healthy", 1)]
        [InlineData("FaultTolerant", 1)]
        [InlineData("Unhealthy", 5)]
        [InlineData("Unsupported", 5)]
        [InlineData("Ignored", 5)]
        [InlineData("Missing", 0)]
        public void DiskStatusSetsItsLight(string status, byte light)
        {
            Describe(Hp, Disk(0x0A1B2C01, "0", status));
            using (Service service = new Service())
                Assert.Equal(new[] { light }, service.Lights(1));
        }

        [Fact]
        public void BayComesFromTheSignatureOfTheDiskGuidThroughWmiAndTheRegistry()
        {
            // 0xF0E1D2C3 is above int.MaxValue and becomes a negative GUID field; location 4 is
            // outside bays 0 to 3 and a null location has none, so neither lights. Expected:
            // register 2 is 5 and register 4 is 1.
            Describe(Hp,
                Disk(0xF0E1D2C3, "3", "Healthy"),
                Disk(0x0B1B2C02, "4", "Healthy"),
                Disk(0x0B1B2C03, null, "Healthy"),
                // Two drives with one signature: the one in an internal bay is taken.
                Drive(0x0B1B2C05, "IDE\\NONE\\0"), Disk(0x0B1B2C05, "1", "Unhealthy"));
            using (Service service = new Service())
                Assert.Equal(new byte[] { 0, 5, 0, 1 }, service.Lights(1, 2, 3, 4));
        }

        [Theory]
        [InlineData("Auto", "HP", "MediaSmart Server", "ex49x", true)]
        [InlineData("Auto", "HP", "Data Vault", "X3xx", true)]
        [InlineData("Auto", "HP", "StorageWorks Data Vault", "X510", true)]
        [InlineData("Auto", "Acer", "Aspire easyStore H340", "To Be Filled By O.E.M.", true)]
        [InlineData("Auto", "LENOVO", "YangTianW130S", "", true)]
        [InlineData("Auto", "HP", "Data Vault", "X510", false)]
        [InlineData("ForceAcerH340", "HP", "Data Vault", "X510", true)]
        public void SupportedOrForcedHardwareIsStarted(string mode, string manufacturer, string product, string family, bool started)
        {
            Describe(string.Format("<MS_SystemInformation SystemManufacturer='{0}' SystemProductName='{1}' SystemFamily='{2}' />", manufacturer, product, family),
                Disk(0x0A1B2C01, "0", "Healthy"));
            using (Service service = new Service(mode))
            {
                // Resuming starts monitoring again only where it had been started.
                service.Send("Suspend");
                service.Send("ResumeAutomatic");
                // When not started, health blinks (5) and the bay stays off.
                Assert.Equal(started ? new byte[] { 1, 1 } : new byte[] { 5, 0 }, service.Lights(0, 1));
            }
        }

        [Fact]
        public void BrightnessOutOfRangeIsLeftAlone()
        {
            Describe(Hp);
            // 10 is out of range, so register 5 keeps 9 instead of taking it.
            using (Service service = new Service(ledBrightnessLevel: "10"))
                Assert.Equal(new byte[] { 1, 9 }, service.Lights(0, 5));
        }
    }
}
