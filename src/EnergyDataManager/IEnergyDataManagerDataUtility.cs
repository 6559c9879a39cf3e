using System;

namespace Torritix.Genoa.Agent.Plugin.EnergyData;

/// <summary>
/// The energy data plugin's cache: reads and updates under one lock, and saves it in the agent's data folder.
/// </summary>
public interface IEnergyDataManagerDataUtility
{
    TResult ReadPluginData<TResult>(Func<EnergyDataManagerData, TResult> readData);

    void UpdatePluginData(Action<EnergyDataManagerData> updateData);

    void SecureSavePluginCache();
}
