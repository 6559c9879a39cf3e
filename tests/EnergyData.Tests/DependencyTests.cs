/*
 * Checks how the plugin reports its dependencies through provider state change notifications. With
 * the service status and WMI variables set, the first check reports each dependency as becoming
 * available, and a later flip of one variable is reported as one more change. On a chassis the
 * plugin doesn't support, no check runs and no file is generated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Xunit;

namespace EnergyData.Tests
{
    public class DependencyTests : PluginTest
    {
        /// <summary>
        /// The dependency check runs every second, so a change is seen well within WaitUntil's
        /// 30-second limit.
        /// </summary>
        private static readonly string CheckEverySecond = Policy(p => p["SecondsPerDepCheck"] = 1);

        /// <summary>
        /// Flattens the agent's provider state notifications into (name, old, new) tuples, kept in
        /// the order they were raised, which is the order the assertions compare.
        /// </summary>
        private List<(string, object, object)> ProviderStateChanges()
        {
            return Agent.InventoryNotifications
                .Where(n => n.type == InventoryNotificationType.providerStateChange)
                .Select(n => (ChangedInfo)n.NotificationPayload)
                .Select(change => (change.Name, change.OldValue, change.NewValue))
                .ToList();
        }

        [Fact]
        public void RunningDpsAndWmi_AreReported_AndSoIsALaterChange()
        {
            Environment.SetEnvironmentVariable("AGENT_SERVICE_STATUS_DPS", "Running");
            Environment.SetEnvironmentVariable("AGENT_WMI_AVAILABLE", "true");

            StartPlugin(CheckEverySecond);
            WaitUntil(() => ProviderStateChanges().Count == 2);
            // Both dependencies start from false, so the first check reports each one as turning
            // true.
            Assert.Equal(new (string, object, object)[] { ("Energy Data", false, true), ("WMI", false, true) }, ProviderStateChanges());

            // Only WMI flips, so exactly one more change, from true to false, is expected.
            Environment.SetEnvironmentVariable("AGENT_WMI_AVAILABLE", "false");
            WaitUntil(() => ProviderStateChanges().Count == 3);
            Assert.Equal(("WMI", true, false), ProviderStateChanges()[2]);
        }

        [Fact]
        public void OnAnUnsupportedChassis_NothingIsGeneratedOrChecked()
        {
            // Clearing the chassis type, which the base class sets to LAPTOP, makes the chassis
            // unsupported.
            Environment.SetEnvironmentVariable("AGENT_CHASSIS_TYPE", null);
            Environment.SetEnvironmentVariable("AGENT_SERVICE_STATUS_DPS", "Running");

            StartPlugin(CheckEverySecond);
            // Waits longer than one check interval, so a check would have been logged by now if
            // the chassis had allowed it.
            Thread.Sleep(1500);

            Assert.Contains("does not support E3 data", LogText);
            Assert.Empty(ProviderStateChanges());
            Assert.DoesNotContain("powercfg", LogText);
            Assert.Empty(QueuedFiles);
        }
    }
}
