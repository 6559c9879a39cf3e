/*
 * State record for the energy plugin: capture and upload timestamps, a high-water mark and a
 * policy iteration counter.
 */
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using System;

namespace Torritix.Genoa.Agent.Plugin.EnergyData;

public sealed class EnergyDataManagerData : IPolicyReceiverPluginData
{
    public DateTime HighWaterMark { get; set; }

    public DateTime LastCapturedRecordTime { get; set; }

    public DateTime LastestUploadedRecordTime { get; set; }

    public long PolicyIteration { get; set; }

    public EnergyDataManagerData()
    {
        // Both timestamps start one day above DateTime.MinValue; HighWaterMark keeps the default
        // MinValue.
        LastCapturedRecordTime = DateTime.MinValue.AddDays(1);
        LastestUploadedRecordTime = DateTime.MinValue.AddDays(1);
    }
}
