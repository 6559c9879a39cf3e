/*
 * Turns a plugin policy's JSON text into an EnergyDataPolicy_V1 and rejects it when the plugin
 * can't run on it. GetInstance hands out one shared instance and sets the log that
 * ValidateAndMigrate writes errors to. Bad JSON and failed checks are logged and return null, so
 * callers must treat null as an unusable policy.
 */
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Interfaces.DataModels;

namespace Torritix.Genoa.Agent.Plugin.Common.Policy.EnergyData
{
    /// <summary>
    /// Reads the energy data policy out of a plugin policy and checks that the plugin can run on it
    /// </summary>
    public class EnergyDataPolicyManagement
    {
        private static readonly object _instanceLock = new object();
        private static EnergyDataPolicyManagement _instance;
        private ILog _log;

        private EnergyDataPolicyManagement()
        {
        }

        public static EnergyDataPolicyManagement GetInstance(ILog log)
        {
            lock (_instanceLock)
            {
                _instance ??= new EnergyDataPolicyManagement();
                // Each call replaces the log on the single shared instance, so the latest caller's
                // log receives errors for every holder.
                _instance._log = log;
                return _instance;
            }
        }

        /// <summary>
        /// Parses the policy JSON
        /// </summary>
        /// <returns>the policy, or null when it can't be used</returns>
        public EnergyDataPolicy_V1 ValidateAndMigrate(PluginPolicy rawPolicy)
        {
            EnergyDataPolicy_V1 policy;
            try
            {
                // A null Policy becomes an empty string, which Json.NET deserializes to null, so
                // it is reported as an empty policy instead of throwing.
                policy = JsonConvert.DeserializeObject<EnergyDataPolicy_V1>(rawPolicy.Policy ?? string.Empty);
            }
            catch (JsonException e)
            {
                _log?.Error($"{nameof(ValidateAndMigrate)} - Policy is not valid JSON: " + e.Message);
                return null;
            }

            string error = null;
            // Checks run in order and only the first failure is logged; a zero interval with a
            // missing queue policy reports just the queue policy.
            if (policy == null)
                error = "Policy is empty";
            else if (policy.EnergyDataQueuePolicy == null)
                error = "Policy has no EnergyDataQueuePolicy";
            else if (policy.DataGenerateIntervalSeconds <= 0)
                error = $"DataGenerateIntervalSeconds must be positive: {policy.DataGenerateIntervalSeconds}";
            else if (policy.MaxUploadFileSize <= 0)
                error = $"MaxUploadFileSize must be positive: {policy.MaxUploadFileSize}";
            else if (policy.SecondsPerDepCheck <= 0)
                error = $"SecondsPerDepCheck must be positive: {policy.SecondsPerDepCheck}";

            if (error != null)
            {
                _log?.Error($"{nameof(ValidateAndMigrate)} - " + error);
                return null;
            }

            return policy;
        }
    }
}
