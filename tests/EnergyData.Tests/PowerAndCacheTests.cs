/*
 * Checks that queued records survive a suspend and resume and also a restart of the plugin. Each
 * test first lets the plugin queue the data from the default source, which is known to be done
 * when the cached last captured time reaches the newest sample record. The upload service is then
 * started and the test waits for one uploaded file.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Plugin.EnergyData;
using Xunit;

namespace EnergyData.Tests
{
    public class PowerAndCacheTests : PluginTest
    {
        /// <summary>
        /// Time of the newest record in the data the plugin generates when no source path is set.
        /// </summary>
        private static readonly DateTime NewestSampleRecord = new(2026, 12, 1, 8, 3, 0);
        /// <summary>
        /// Uploads every second, so that once the service runs the queued file goes out quickly.
        /// </summary>
        private static readonly string QuickUploads = Policy(p => p["EnergyDataQueuePolicy"]["UploadIntervalSeconds"] = 1);

        private void RaisePowerEvent(PowerBroadcastStatusChange status)
        {
            // RaiseEvent must report the event as handled.
            Assert.True(Agent.RaiseEvent(PowerEventId, new PowerBroadcastEventArgs { Status = status }));
        }

        /// <summary>Starts a plugin and waits until it has queued the sample records.</summary>
        private EnergyDataPlugin StartPluginAndWait()
        {
            EnergyDataPlugin plugin = StartPlugin(QuickUploads);
            WaitUntil(() => ReadCache().LastCapturedRecordTime == NewestSampleRecord);
            return plugin;
        }

        [Fact]
        public void SuspendThenResume_KeepsTheQueuedRecords()
        {
            string queueFile = Path.Combine(DataFolder, "EnergyDataQueue.json");
            StartPluginAndWait();

            RaisePowerEvent(PowerBroadcastStatusChange.PowerBroadcastStatusChange_Suspend);
            // Suspend is expected to write the queue to disk at once, holding exactly one record.
            Assert.Single(JArray.Parse(File.ReadAllText(queueFile)));
            Assert.True(File.Exists(Path.Combine(DataFolder, "Energy Data Reporting Plugin.json")));

            RaisePowerEvent(PowerBroadcastStatusChange.PowerBroadcastStatusChange_ResumeSuspend);
            // Resume reads the queue back in and removes the file.
            Assert.False(File.Exists(queueFile));
            StartService();
            WaitUntil(() => UploadedFiles.Length == 1);
        }

        [Fact]
        public void ARestartedPlugin_ReadsItsCacheBackAndUploadsWhatWasQueued()
        {
            // Stopping saves the cache, so the high-water mark read next is the one the restarted
            // plugin finds.
            StopPlugin(StartPluginAndWait());
            DateTime highWaterMark = ReadCache().HighWaterMark;

            StartService();
            StartPlugin(QuickUploads);
            WaitUntil(() => UploadedFiles.Length == 1);

            Assert.Contains("HighWaterMark: ", LogText);
            // The restarted plugin logs its cached mark and runs no new generation, which is why
            // the mark below stays unchanged.
            Assert.Contains("EnergyData generation not triggered", LogText);
            Assert.Equal(highWaterMark, ReadCache().HighWaterMark);
        }
    }
}
