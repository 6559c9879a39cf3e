/*
 * Holds two settable flags, EnergyData and WMI, with no logic.
 */
namespace Torritix.Genoa.Agent.Plugin.EnergyData
{
    public class EnergyDataDependencies
    {
        public bool EnergyData { get; set; }
        public bool WMI { get; set; }
    }
}
