/*
 * Binds EnergyDataManagerData to the generic BasePluginDataUtility, passing the agent and log
 * through and overriding only the cache identifier string.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.Genoa.Agent.Plugin.EnergyData;

public sealed class EnergyDataManagerDataUtility(IAgent p_agent, ILog p_log) : BasePluginDataUtility<EnergyDataManagerData>(p_agent, p_log), IEnergyDataManagerDataUtility
{
    protected override string PluginCacheIdentifier => "Energy Data Reporting Plugin";
}
