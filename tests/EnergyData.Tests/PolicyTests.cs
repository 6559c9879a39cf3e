/*
 * Covers how the plugin takes policies: a valid one makes it Active and stores its iteration,
 * unusable ones are refused and dropped so it stays in NoPolicy, Enabled set to false disables it,
 * and a policy whose iteration isn't newer is skipped unless it is forced.
 */
using System.Linq;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.EnergyData;
using Xunit;

namespace EnergyData.Tests
{
    public class PolicyTests : PluginTest
    {
        [Fact]
        public void AValidPolicy_MakesThePluginActiveWithItsIterationStored()
        {
            EnergyDataPlugin plugin = StartPlugin(Policy(), iteration: 7);

            Assert.Equal("Active", plugin.GetAgentPluginInfo().PluginState);
            Assert.Equal(7, ReadCache().PolicyIteration);
            Assert.Contains(Agent.InventoryNotifications, n => n.type == InventoryNotificationType.policyReceived);
        }

        [Fact]
        public void PoliciesThatCantBeUsed_AreRefusedAndDropped()
        {
            EnergyDataPlugin plugin = StartPlugin();
            // Both fail validation: one isn't JSON, and the other sets MaxUploadFileSize to 0.
            string[] refused = { "not JSON", Policy(p => p["MaxUploadFileSize"] = 0) };

            foreach (string policy in refused)
            {
                Assert.False(plugin.IsValid(PluginPolicy(policy)));
                // Sent even though IsValid refuses it, to check that the plugin drops it on its
                // own.
                plugin.OnSetPolicies(PluginPolicy(policy), false);
            }

            // Splitting on the phrase gives one more piece than there are matches, so 3 means both
            // policies were dropped.
            WaitUntil(() => LogText.Split("dropping policy").Length == 3);
            Assert.Equal("NoPolicy", plugin.GetAgentPluginInfo().PluginState);
        }

        [Fact]
        public void ADisabledPolicy_DisablesThePlugin()
        {
            EnergyDataPlugin plugin = StartPlugin(Policy(p => p["Enabled"] = false));

            Assert.Equal("Disabled", plugin.GetAgentPluginInfo().PluginState);
            // A disabled plugin is expected not to check its dependencies at all.
            Assert.DoesNotContain(Agent.InventoryNotifications, n => n.type == InventoryNotificationType.providerStateChange);
        }

        [Fact]
        public void AnOlderIteration_IsSkippedUnlessForced()
        {
            EnergyDataPlugin plugin = StartPlugin(Policy(), iteration: 5);
            string disabled = Policy(p => p["Enabled"] = false);

            // It has the same iteration as the active policy, so it is skipped even though its
            // content differs.
            plugin.OnSetPolicies(PluginPolicy(disabled, 5), false);
            WaitUntil(() => LogText.Contains("Skipping policy process"));
            Assert.Equal("Active", plugin.GetAgentPluginInfo().PluginState);

            // Forced, so even an older iteration is applied and replaces the stored one.
            plugin.OnSetPolicies(PluginPolicy(disabled, 4), true);
            WaitUntil(() => plugin.GetAgentPluginInfo().PluginState == "Disabled");
            Assert.Equal(4, ReadCache().PolicyIteration);
        }
    }
}
