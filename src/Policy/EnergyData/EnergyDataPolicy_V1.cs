using Torritix.Genoa.Agent.Plugin.Common.Policy;

namespace Torritix.Genoa.Agent.Plugin.Common.Policy.EnergyData
{
    /// <summary>
    /// The energy data plugin's policy, version 1, as the Genoa service sends it in PluginPolicy.Policy
    /// </summary>
    public class EnergyDataPolicy_V1
    {
        public bool Enabled { get; set; }

        /// <summary>
        /// Seconds between two energy data generations
        /// </summary>
        public int DataGenerateIntervalSeconds { get; set; }

        /// <summary>
        /// Largest upload, and largest split file, in MB
        /// </summary>
        public long MaxUploadFileSize { get; set; }

        public int SecondsPerDepCheck { get; set; }

        public GenoaQueuePolicy EnergyDataQueuePolicy { get; set; }
    }
}
