/*
 * Checks the Diagnostics Log in three ways. The service, run under Mono, writes its start message
 * into a dated file in a Log folder beside the program. With the level at Warning, Error messages
 * are written and Info ones dropped, as XML by default or as text when Log.InXmlFormat is false.
 * With Log.DaysToRetainLogFiles at 10, a file of the log's name older than ten days is deleted.
 * Each settings test runs WriteMessages in an AppDomain built by Domain from key and value pairs,
 * then unloads it before reading the files.
 */
using System;
using System.IO;
using Diagnostics;
using Xunit;
using static HpMss.Tests.Machine;

namespace HpMss.Tests
{
    public class LogTests
    {
        /// <summary>
        /// Daily files are named with the log path, an underscore and this date.
        /// </summary>
        private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

        [Fact]
        public void ServiceLogsIntoTheLogFolderBesideTheProgram()
        {
            Describe(Hp, Disk(0x0A1B2C01, "0", "Healthy"));
            string log = Path.Combine(Bin, "Log", "HpMssService_" + Today + ".log");
            Directory.CreateDirectory(Path.Combine(Bin, "Log"));
            File.Delete(log);
            Assert.Equal(0, Mono("HpMssService.exe -run").Item1);
            string entries = File.ReadAllText(log);
            Assert.Contains("<Message>Service starting.</Message>", entries);
            // The one disk already present at start must not be reported as added.
            Assert.DoesNotContain("Disk added", entries);
        }

        [Theory]
        [InlineData(null, "<Level>Error</Level>")]
        [InlineData("false", "\tError\t\tkept\r\n")]
        public void MessagesUpToTheLevelGoToTheDailyFileAsXmlOrText(string inXmlFormat, string entry)
        {
            string path = Path.Combine(Bin, "logs", "format");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Delete(path + "_" + Today + ".log");
            AppDomain domain = inXmlFormat == null
                ? Domain("Log.Level", "Warning", "Log.Path", path)
                : Domain("Log.Level", "Warning", "Log.Path", path, "Log.InXmlFormat", inXmlFormat);
            domain.DoCallBack(WriteMessages);
            AppDomain.Unload(domain);
            string entries = File.ReadAllText(path + "_" + Today + ".log");
            Assert.Contains(entry, entries);
            Assert.Contains("kept", entries);
            Assert.DoesNotContain("dropped", entries);
        }

        [Fact]
        public void FilesOlderThanTheDaysToRetainArePurged()
        {
            string directory = Path.Combine(Bin, "logs");
            Directory.CreateDirectory(directory);
            string[] files = { "purge_2000-01-01.log", "purge_2000-01-02.log", "other.log" };
            // Ages in days against a retention of 10: the 11-day purge file goes and the 9-day one
            // stays, while other.log stays though it is 11 days old, because its name does not
            // start with purge.
            int[] ages = { 11, 9, 11 };
            for (int i = 0; i < files.Length; i++)
            {
                File.WriteAllText(Path.Combine(directory, files[i]), "");
                File.SetLastWriteTime(Path.Combine(directory, files[i]), DateTime.Now.AddDays(-ages[i]));
            }
            AppDomain domain = Domain("Log.Path", Path.Combine(directory, "purge"), "Log.DaysToRetainLogFiles", "10");
            domain.DoCallBack(WriteMessages);
            AppDomain.Unload(domain);
            Assert.Equal(new[] { false, true, true }, Array.ConvertAll(files, file => File.Exists(Path.Combine(directory, file))));
        }

        private static void WriteMessages()
        {
            Log.Write("kept", Log.Level.Error);
            // Info ranks below the Warning set in the format test, so this line must be dropped
            // there.
            Log.Write("dropped", Log.Level.Info);
        }
    }
}
