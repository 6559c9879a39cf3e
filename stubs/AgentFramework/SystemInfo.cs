// Stand-in for the Genoa plugin common library's machine queries (Torritix.Genoa.Agent.Plugin.Common.Utilities),
// which read a Windows machine: these answer from the AGENT_* environment variables, and without them
// what this machine has: an unknown chassis, no such service running, no WMI, the host name as service tag.
using System;
using Torritix.Client.Framework.Common;

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities
{
    public enum ChassisTypes
    {
        UNKNOWN,
        DESKTOP,
        LAPTOP,
        NOTEBOOK,
        SPACEWEIGHT,
        ULTRASLIM,
        TABLET,
        BLADE,
        BLADE_ENCLOSURE,
        CONVERTIBLE
    }

    public static class SystemInfo
    {
        /// <summary>AGENT_CHASSIS_TYPE, a ChassisTypes name.</summary>
        public static ChassisTypes GetCurrentChassisType()
        {
            return Enum.TryParse(Environment.GetEnvironmentVariable("AGENT_CHASSIS_TYPE"), true, out ChassisTypes chassisType) ? chassisType : ChassisTypes.UNKNOWN;
        }

        /// <summary>AGENT_SERVICE_TAG, else the host name.</summary>
        public static string GetServiceTag(ILog log)
        {
            string serviceTag = Environment.GetEnvironmentVariable("AGENT_SERVICE_TAG") ?? Environment.MachineName;
            log.Trace($"Service tag: {serviceTag}");
            return serviceTag;
        }

        /// <summary>AGENT_SERVICE_STATUS_&lt;name&gt;, such as Running or Stopped, else NotFound.</summary>
        public static string GetServiceStatus(string serviceName)
        {
            return Environment.GetEnvironmentVariable("AGENT_SERVICE_STATUS_" + serviceName) ?? "NotFound";
        }
    }

    public sealed class WMI(Func<ILog> logCtx)
    {
        /// <summary>AGENT_WMI_AVAILABLE=true.</summary>
        public bool IsAvailable()
        {
            bool available = bool.TryParse(Environment.GetEnvironmentVariable("AGENT_WMI_AVAILABLE"), out bool value) && value;
            logCtx()?.Trace($"WMI available: {available}");
            return available;
        }
    }
}
