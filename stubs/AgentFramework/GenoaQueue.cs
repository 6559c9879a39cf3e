// Stand-in for the Genoa plugin common library's upload queue (Torritix.Genoa.Agent.Plugin.Common.GenoaQueue):
// a worker that hands the queued records to the plugin's callbacks each upload interval, and keeps them on disk
// in the agent's data folder across a stop or a suspend.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.GenoaQueue;
using Torritix.Genoa.Agent.Plugin.Common.Policy;

namespace Torritix.Genoa.Agent.Plugin.Common.Interfaces
{
    public interface IGenoaQueue
    {
        void Enqueue(GenoaRecord record, bool uploadNow);
        void StartThread(GenoaQueuePolicy policy, TrimDataCallback trimDataCallback, GeneratePayloadCallback generatePayloadCallback, HandlePayloadCallback handlePayloadCallback);
        void StopThread(bool saveToDisk);
        void SaveDataToDisk();
        void LoadDataAndDeleteFromDisk();
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.GenoaQueue
{
    using Torritix.Genoa.Agent.Plugin.Common.Interfaces;

    public delegate bool TrimDataCallback(List<GenoaRecord> rawDataList, Watermark queueSize);

    public delegate GenoaAggregatedPayload GeneratePayloadCallback(List<GenoaRecord> rawDataList, int memoryThresholdInBytes);

    public delegate bool HandlePayloadCallback(string api, GenoaAggregatedPayload aggregatedPayload);

    public sealed class GenoaQueue : IGenoaQueue
    {
        private readonly List<GenoaRecord> _records = new();
        private readonly object _threadLock = new();
        private readonly AutoResetEvent _wakeUpEvent = new(false);
        private readonly ILog _log;
        private readonly string _name;
        private readonly string _queueFile;
        private ManualResetEvent _stopEvent;
        private Thread _workerThread;

        public GenoaQueue(IAgent agent, ILog log, string name)
        {
            _log = log;
            _name = name;
            _queueFile = Path.Combine(agent.AgentDataDirectory, name + ".json");
            LoadDataAndDeleteFromDisk();
        }

        public void Enqueue(GenoaRecord record, bool uploadNow)
        {
            lock (_records)
            {
                _records.Add(record);
            }

            if (uploadNow)
            {
                _wakeUpEvent.Set();
            }
        }

        public void StartThread(GenoaQueuePolicy policy, TrimDataCallback trimDataCallback, GeneratePayloadCallback generatePayloadCallback, HandlePayloadCallback handlePayloadCallback)
        {
            lock (_threadLock)
            {
                StopThread(false);
                ManualResetEvent stopEvent = _stopEvent = new(false);
                _workerThread = new Thread(() =>
                {
                    while (WaitHandle.WaitAny(new WaitHandle[] { stopEvent, _wakeUpEvent }, TimeSpan.FromSeconds(policy.UploadIntervalSeconds)) != 0)
                    {
                        try
                        {
                            Upload(policy, trimDataCallback, generatePayloadCallback, handlePayloadCallback);
                        }
                        catch (Exception e)
                        {
                            _log.Error($"{_name}: upload failed: {e}");
                        }
                    }
                }) { IsBackground = true, Name = _name };
                _workerThread.Start();
            }
        }

        public void StopThread(bool saveToDisk)
        {
            lock (_threadLock)
            {
                _stopEvent?.Set();
                _workerThread?.Join();
                _workerThread = null;
            }

            if (saveToDisk)
            {
                SaveDataToDisk();
            }
        }

        /// <summary>
        /// Moves the queued records to the queue's file, adding them to any saved there before.
        /// </summary>
        public void SaveDataToDisk()
        {
            lock (_records)
            {
                List<GenoaRecord> saved = ReadFromDisk();
                saved.AddRange(_records);
                File.WriteAllText(_queueFile, JsonConvert.SerializeObject(saved, Formatting.Indented));
                _records.Clear();
                _log.Info($"{_name}: {saved.Count} record(s) saved to {_queueFile}");
            }
        }

        public void LoadDataAndDeleteFromDisk()
        {
            lock (_records)
            {
                List<GenoaRecord> saved = ReadFromDisk();
                _records.AddRange(saved);
                File.Delete(_queueFile);
                _log.Info($"{_name}: {saved.Count} record(s) loaded from disk, {_records.Count} queued");
            }
        }

        private List<GenoaRecord> ReadFromDisk()
        {
            return File.Exists(_queueFile) ? JsonConvert.DeserializeObject<List<GenoaRecord>>(File.ReadAllText(_queueFile)) : new();
        }

        private void Upload(GenoaQueuePolicy policy, TrimDataCallback trimDataCallback, GeneratePayloadCallback generatePayloadCallback, HandlePayloadCallback handlePayloadCallback)
        {
            GenoaAggregatedPayload payload;
            lock (_records)
            {
                if (_records.Count > policy.QueueSize.HighWatermark)
                {
                    trimDataCallback(_records, policy.QueueSize);
                }

                if (_records.Count == 0)
                {
                    return;
                }

                payload = generatePayloadCallback(_records, policy.MemoryThresholdInBytes);
            }

            bool handled = payload.AggregatedRecords.Count > 0 && handlePayloadCallback(policy.Api, payload);

            lock (_records)
            {
                Remove(payload.BadRecords);
                if (handled)
                {
                    Remove(payload.AggregatedRecords);
                }
                _log.Info($"{_name}: {(handled ? "handed" : "kept")} {payload.AggregatedRecords.Count} record(s), dropped {payload.BadRecords.Count} bad record(s), {_records.Count} queued");
            }
        }

        private void Remove(List<GenoaRecord> records)
        {
            foreach (GenoaRecord record in records)
            {
                _records.Remove(record);
                record.Dispose();
            }
        }
    }
}
