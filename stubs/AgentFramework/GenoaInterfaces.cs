// Stand-in for the Genoa agent's plugin interfaces and data models (Torritix.Genoa.Agent.Interfaces).
namespace Torritix.Genoa.Agent.Interfaces
{
    using Torritix.Genoa.Agent.Interfaces.DataModels;

    /// <summary>
    /// A plugin that the agent hands its policies to.
    /// </summary>
    public interface IReceivesPolicy
    {
        void OnSetPolicies(object newPolicies, bool forceApply);
        bool IsValid(PluginPolicy rawPolicy);
    }
}

namespace Torritix.Genoa.Agent.Interfaces.DataModels
{
    public sealed class PluginPolicy
    {
        public string PolicyVersion { get; set; }
        public long PolicyIteration { get; set; }

        /// <summary>The plugin's policy as JSON text.</summary>
        public string Policy { get; set; }
    }

    public sealed class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public string PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginState { get; set; }
        public bool PluginEnabled { get; set; }
        public bool PoliciesEnforced { get; set; }
    }
}
