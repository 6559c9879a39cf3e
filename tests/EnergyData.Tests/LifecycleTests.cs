/*
 * Takes one plugin through start and stop with no policy: it goes from Starting to NoPolicy,
 * announces its name, guid, version and state in a single main state change, and on stop saves its
 * queue and cache files and no longer handles power events.
 */
using System.IO;
using System.Linq;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.EnergyData;
using Xunit;

namespace EnergyData.Tests
{
    public class LifecycleTests : PluginTest
    {
        [Fact]
        public void StartAndStop_GoThroughTheStatesAndNotifyThePluginInfo()
        {
            EnergyDataPlugin plugin = StartPlugin();

            Assert.True(Directory.Exists(PluginFolder));
            Assert.Equal("NoPolicy", plugin.GetAgentPluginInfo().PluginState);
            // Compares where each message first appears in the log, so Starting must be logged
            // ahead of NoPolicy.
            Assert.True(LogText.IndexOf("changed to Starting") < LogText.IndexOf("changed to NoPolicy"));
            AgentPluginInfo info = (AgentPluginInfo)Agent.InventoryNotifications.Single(n => n.type == InventoryNotificationType.mainStateChange).NotificationPayload;
            Assert.Equal(("Energy Data Reporting Plugin", "{E3E88A97-BDFA-4E00-BB4E-E52EADF9D3EC}", "1.0.0.0", "NoPolicy"),
                (info.PluginName, info.PluginGuid, info.PluginVersion, info.PluginState));
            Assert.NotEmpty(info.PluginDescription);

            StopPlugin(plugin);

            Assert.Equal("Stopped", plugin.GetAgentPluginInfo().PluginState);
            // Stop is expected to save the queue and the plugin cache into the data folder.
            Assert.True(File.Exists(Path.Combine(DataFolder, "EnergyDataQueue.json")));
            Assert.True(File.Exists(Path.Combine(DataFolder, "Energy Data Reporting Plugin.json")));
            // With the plugin stopped, the power event is expected to go unhandled, so RaiseEvent
            // returns false.
            Assert.False(Agent.RaiseEvent(PowerEventId, new PowerBroadcastEventArgs()));
            Assert.DoesNotContain("[ERROR]", LogText);
        }
    }
}
