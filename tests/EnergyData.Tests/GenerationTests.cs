/*
 * Drives energy data generation through the powercfg script that the base class puts first on
 * PATH; the script reads its rows from the file named by POWERCFG_SRUM_CSV. A cached high-water
 * mark and last captured time decide which source rows count as new, and the single queued gzip
 * file is read back to check its header and rows. A source path that doesn't exist makes the run
 * fail, and a large filtered file is split into parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Plugin.EnergyData;
using Xunit;

namespace EnergyData.Tests
{
    public class GenerationTests : PluginTest
    {
        [Fact]
        public void Generation_QueuesTheWindowsRecordsOnceWithOneHeader()
        {
            DateTime utcNow = DateTime.UtcNow;
            // Truncates to a whole minute so the times survive the row format's four fractional
            // digits and the exact equality on LastCapturedRecordTime holds.
            DateTime now = utcNow.AddTicks(-(utcNow.Ticks % TimeSpan.TicksPerMinute));
            EnergyDataManagerDataUtility cache = new(Agent, new Log(DataFolder, "TEST"));
            // With the last captured time at now minus 2 hours, the row at minus 3 hours is older
            // and is left out; the test expects only the rows at minus 90 and minus 30 minutes.
            cache.UpdatePluginData(data => { data.HighWaterMark = now.AddDays(-1); data.LastCapturedRecordTime = now.AddHours(-2); });
            // Saves the cache to disk so the plugin started below reads these values back.
            cache.SecureSavePluginCache();
            string source = Path.Combine(DataFolder, "source.csv");
            File.WriteAllLines(source, new[]
            {
                RawHeader,
                Row(@"C:\old.exe", "user-old", now.AddHours(-3)),
                Row(@"C:\a.exe", "user-a", now.AddMinutes(-90)),
                Row(@"C:\Program Files\Fabrikam, Inc\sync.exe", "user-b", now.AddMinutes(-30)),
                Row(@"C:\recent.exe", "user-recent", now.AddMinutes(-2)),
            });
            Environment.SetEnvironmentVariable("POWERCFG_SRUM_CSV", source);
            Environment.SetEnvironmentVariable("AGENT_SERVICE_TAG", "TAG-42");

            // Generation runs every second, and the hour-long upload interval keeps the queued
            // file in the plugin folder where it can be inspected.
            StartPlugin(Policy(p => { p["DataGenerateIntervalSeconds"] = 1; p["EnergyDataQueuePolicy"]["UploadIntervalSeconds"] = 3600; }));
            // Waits for a later run that finds every record already taken, so a repeated record
            // would have shown up as a second queued file.
            WaitUntil(() => LogText.Contains("all the records in the file are allready uploaded"));

            string[] lines = ReadGzipLines(Assert.Single(QueuedFiles));
            // One header plus the two expected records.
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("ServiceTag,AppId,UserId,TimeStamp,", lines[0]);
            // The user id column is expected to hold this fixed value, not the user name given in
            // the row.
            Assert.StartsWith(@"TAG-42,C:\a.exe,fc95297aa4f56781f0decb7d4bf59b1447f09b3611039b80188b1c6beb03ee6a,", lines[1]);
            Assert.StartsWith(@"TAG-42,""C:\Program Files\Fabrikam, Inc\sync.exe"",eb1c58aa404f0ada5e83d6c2bc60990da8e2e16b09a28c5a7fcb39e3231eabb9,", lines[2]);
            // The cache moves to the newest row that was taken, at minus 30 minutes, and not to
            // the row at minus 2 minutes.
            Assert.Equal(now.AddMinutes(-30), ReadCache().LastCapturedRecordTime);
        }

        [Fact]
        public void WhenPowercfgFails_NothingIsQueuedAndTheNextRunIsTimed()
        {
            // A missing source file makes powercfg exit with code 2.
            Environment.SetEnvironmentVariable("POWERCFG_SRUM_CSV", Path.Combine(DataFolder, "missing.csv"));

            StartPlugin(Policy());
            WaitUntil(() => LogText.Contains("GenerateEnergyData: Last Generated Time"));

            Assert.Contains("E3Data not generated exit code: 2", LogText);
            // After the failure, the next run is expected five minutes later.
            Assert.Contains("Energy data generation triggers in 00:05:00", LogText);
            Assert.Empty(QueuedFiles);
        }

        [Fact]
        public void AFileLargerThanMaxUploadFileSize_IsSplitIntoPartsThatEachStartWithTheHeader()
        {
            string csv = Path.Combine(DataFolder, "large.csv");
            // Each app id is 128 random hex characters, so 20000 rows hardly compress and the file
            // grows past 1024*1024 bytes.
            string[] records = WriteFilteredCsv(csv, 20000);
            // The line count includes the header, hence records.Length + 1.
            E3DataFile file = new(csv, DateTime.UtcNow, records.Length + 1);
            Assert.True(file.SizeInBytes > 1024 * 1024);

            // With a limit of 1, a file above 1024*1024 bytes is expected to split; each part's
            // StorageObjectName is read as a gzip file.
            List<string[]> parts = file.GetSplitE3DataFiles(1).Select(part => ReadGzipLines(part.StorageObjectName)).ToList();

            Assert.True(parts.Count > 1);
            Assert.All(parts, lines => Assert.Equal("ServiceTag," + RawHeader, lines[0]));
            // The parts, without their headers and taken in order, must give back every record, so
            // none is lost, repeated or cut.
            Assert.Equal(records, parts.SelectMany(lines => lines.Skip(1)));
        }
    }
}
