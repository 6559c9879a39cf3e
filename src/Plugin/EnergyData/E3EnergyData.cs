/*
 * Maps one row of the power usage CSV onto typed properties so CsvHelper can read it by header
 * name and write it back; the filter in this document reads rows into it, replaces ServiceTag and
 * UserId, and writes each kept row out.
 */
using CsvHelper.Configuration.Attributes;
using System;

namespace Torritix.Genoa.Agent.Plugin.EnergyData
{
    class E3EnergyData
    {
        /// <summary>
        /// Optional lets a row load when this column is absent; the filter overwrites the value
        /// before writing anyway.
        /// </summary>
        [Optional]
        public string ServiceTag { get; set; }
        public string AppId { get; set; }
        public string UserId { get; set; }

        /// <summary>
        /// Parsing expects a colon between date and time and four fraction digits; a mismatch
        /// raises a reading error that the caller's handler counts and skips.
        /// </summary>
        [Format("yyyy-MM-dd:HH:mm:ss.ffff")]
        public DateTime TimeStamp { get; set; }
        public bool OnBattery { get; set; }
        public bool ScreenOn { get; set; }
        public bool BatterySaverActive { get; set; }
        public bool LowPowerEpochActive { get; set; }
        public bool Foreground { get; set; }
        public string InteractivityState { get; set; }
        [Optional]
        public bool Container { get; set; }
        public bool Committed { get; set; }
        public UInt64 TimeInMSec { get; set; }
        public string MeasuredBitmap { get; set; }
        public string EnergyLoss { get; set; }
        public string CPUEnergyConsumption { get; set; }
        public string SocEnergyConsumption { get; set; }
        public string DisplayEnergyConsumption { get; set; }
        public string DiskEnergyConsumption { get; set; }
        public string NetworkEnergyConsumption { get; set; }
        public string MBBEnergyConsumption { get; set; }
        public string OtherEnergyConsumption { get; set; }
        public string EmiEnergyConsumption { get; set; }
        public string CPUEnergyConsumptionWorkOnBehalf { get; set; }
        public string CPUEnergyConsumptionAttributed { get; set; }
        public string TotalEnergyConsumption { get; set; }
    }
}
