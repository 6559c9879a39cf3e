// Stand-in for the Genoa plugin common library's data models and queue policy
// (Torritix.Genoa.Agent.Plugin.Common.DataModels and .Policy).
using System;
using System.Collections.Generic;

namespace Torritix.Genoa.Agent.Plugin.Common.DataModels
{
    public enum InventoryNotificationType
    {
        mainStateChange,
        policyReceived,
        providerStateChange
    }

    public sealed class InventoryNotification
    {
        public InventoryNotificationType type { get; set; }
        public object NotificationPayload { get; set; }
    }

    /// <summary>
    /// One entry of a Genoa queue.
    /// </summary>
    public sealed class GenoaRecord : IDisposable
    {
        public Guid Guid { get; set; }
        public DateTime CreatedTimeStamp { get; set; }
        public object Payload { get; set; }

        public void Dispose()
        {
            Payload = null;
        }
    }

    /// <summary>
    /// What a queue's generate callback builds from its records for one upload.
    /// </summary>
    public sealed class GenoaAggregatedPayload
    {
        public List<GenoaRecord> AggregatedRecords { get; } = new();
        public List<GenoaRecord> BadRecords { get; } = new();
        public object Payload { get; set; }

        public string GenerateDescription(string prefix)
        {
            return $"{prefix} {AggregatedRecords.Count} aggregated record(s), {BadRecords.Count} bad record(s)";
        }
    }

    /// <summary>
    /// Record counts of a queue: past the high watermark it is trimmed down to the low one.
    /// </summary>
    public sealed class Watermark
    {
        public int HighWatermark { get; set; }
        public int LowWatermark { get; set; }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Policy
{
    using Torritix.Genoa.Agent.Plugin.Common.DataModels;

    public sealed class GenoaQueuePolicy
    {
        /// <summary>The service api that the queue's payloads are handed with.</summary>
        public string Api { get; set; }
        public int UploadIntervalSeconds { get; set; }
        public Watermark QueueSize { get; set; }
        public int MemoryThresholdInBytes { get; set; }
    }
}
