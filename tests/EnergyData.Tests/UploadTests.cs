/*
 * Checks how queued files are uploaded to the service. Generated records reach the service and
 * their local files are removed, and while the service is down a queue past its high watermark
 * keeps only its newest records. An upload also stays within MaxUploadFileSize, and a record whose
 * file is gone is dropped; tests that queue files by hand point the source at a missing file so
 * that generation adds nothing.
 */
using System;
using System.IO;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.EnergyData;
using Xunit;

namespace EnergyData.Tests
{
    public class UploadTests : PluginTest
    {
        /// <summary>Queues a file of the given number of records, created the given minutes from now.</summary>
        private string Enqueue(EnergyDataPlugin plugin, string name, int minutes, int records = 1)
        {
            string csv = Path.Combine(PluginFolder, name + ".csv");
            WriteFilteredCsv(csv, records);
            E3DataFile file = new(csv, DateTime.UtcNow, records + 1);
            File.Delete(csv);
            plugin.RawDataList.Enqueue(new GenoaRecord { Guid = Guid.NewGuid(), CreatedTimeStamp = DateTime.Now.AddMinutes(minutes), Payload = file }, false);
            return file.StorageObjectName;
        }

        [Fact]
        public void GeneratedFiles_ReachTheServiceAndAreDeleted()
        {
            StartService();
            StartPlugin(Policy(p => p["EnergyDataQueuePolicy"]["UploadIntervalSeconds"] = 1));

            // The last uploaded record time reaches the newest sample record once the generated
            // file has been sent.
            WaitUntil(() => ReadCache().LastestUploadedRecordTime == new DateTime(2026, 12, 1, 8, 3, 0));

            // Five lines: the header plus four records.
            Assert.Equal(5, ReadGzipLines(Assert.Single(UploadedFiles)).Length);
            Assert.Empty(QueuedFiles);
        }

        [Fact]
        public void WithTheServiceDown_TheNewestRecordsDownToTheLowWatermarkStayAndGoOutLater()
        {
            Environment.SetEnvironmentVariable("POWERCFG_SRUM_CSV", Path.Combine(DataFolder, "missing.csv"));
            EnergyDataPlugin plugin = StartPlugin(Policy(p =>
            {
                p["EnergyDataQueuePolicy"]["UploadIntervalSeconds"] = 1;
                // With three records queued and a high watermark of 2, the queue is cut down to
                // the low watermark of 1, keeping only the newest record.
                p["EnergyDataQueuePolicy"]["QueueSize"]["HighWatermark"] = 2;
                p["EnergyDataQueuePolicy"]["QueueSize"]["LowWatermark"] = 1;
            }));
            Enqueue(plugin, "older", 1);
            Enqueue(plugin, "old", 2);
            string newest = Enqueue(plugin, "newest", 3);

            WaitUntil(() => LogText.Contains("kept 1 record(s)"));
            Assert.True(File.Exists(newest));
            // Nothing has been uploaded yet, so the upload time still has this starting value.
            Assert.Equal(DateTime.MinValue.AddDays(1), ReadCache().LastestUploadedRecordTime);

            StartService();
            WaitUntil(() => !File.Exists(newest));
            // Only the file that was kept is uploaded, under its own name.
            Assert.Equal(Path.GetFileName(newest), Path.GetFileName(Assert.Single(UploadedFiles)));
        }

        [Fact]
        public void AnUploadStaysWithinMaxUploadFileSize_AndARecordWithoutItsFileIsDropped()
        {
            Environment.SetEnvironmentVariable("POWERCFG_SRUM_CSV", Path.Combine(DataFolder, "missing.csv"));
            StartService();
            // A limit of 1 against two files that together pass 1024*1024 bytes means they can't
            // go in one upload, so they go in separate rounds two seconds apart.
            EnergyDataPlugin plugin = StartPlugin(Policy(p => { p["MaxUploadFileSize"] = 1; p["EnergyDataQueuePolicy"]["UploadIntervalSeconds"] = 2; }));
            // Deleting the newest record's file leaves a record with no file, which the plugin is
            // expected to drop.
            File.Delete(Enqueue(plugin, "missing", 3));
            string first = Enqueue(plugin, "first", 1, 9000);
            string second = Enqueue(plugin, "second", 2, 9000);
            Assert.True(new FileInfo(first).Length + new FileInfo(second).Length > 1024 * 1024);

            // Newer records go first: after the first upload only the second file is gone.
            WaitUntil(() => !File.Exists(first) || !File.Exists(second));
            Assert.Single(UploadedFiles);
            Assert.True(File.Exists(first));
            WaitUntil(() => !File.Exists(first));
            Assert.Equal(2, UploadedFiles.Length);

            StopPlugin(plugin);
            Assert.Contains("Has corrupted data, dropping record", LogText);
            // The saved queue is empty, so none of the three records stayed queued.
            Assert.Equal("[]", File.ReadAllText(Path.Combine(DataFolder, "EnergyDataQueue.json")));
        }
    }
}
