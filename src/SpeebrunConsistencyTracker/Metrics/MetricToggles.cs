/*
 * The menu's view of MetricTable: the groups of metric rows in menu order, the export-only
 * sections, and reading or writing one output bit (Overlay or Export) of a metric's choice, alone
 * or for every metric at once.
 */
using System;
using System.Linq;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Metrics;

public static class MetricToggles
{
    public sealed record Group(string HeaderKey, MetricDefinition[] Metrics);

    /// <summary>An export-only metric, switched on or off for the export; Set makes the next export compute again.</summary>
    public sealed record Section(string LabelKey, Func<SpeebrunConsistencyTrackerModuleSettings, bool> Get,
        Action<SpeebrunConsistencyTrackerModuleSettings, bool> Set);

    /// <summary>The metric groups the overlay and the export both offer, each in MenuSlot order.</summary>
    public static readonly Group[] Groups =
    [
        new("SCT_GROUP_TIMES", InMenuOrder(MetricGroup.Times)),
        new("SCT_GROUP_SPREAD", InMenuOrder(MetricGroup.Spread)),
        new("SCT_GROUP_RUNS", InMenuOrder(MetricGroup.Runs)),
    ];

    public static readonly Section[] ExportSections =
    [
        .. InMenuOrder(MetricGroup.ExportOnly).Select(m => new Section(m.LabelKey,
            s => Get(s, m, MetricOutput.Export), (s, on) => { Set(s, m, MetricOutput.Export, on); MetricEngine.InvalidateSettingsHash(); })),
    ];

    private static MetricDefinition[] InMenuOrder(MetricGroup group) =>
        [.. MetricTable.All.Where(m => m.Group == group).OrderBy(m => m.MenuSlot)];

    public static bool Get(SpeebrunConsistencyTrackerModuleSettings settings, MetricDefinition metric, MetricOutput bit) =>
        MetricHelper.IsMetricEnabled(metric.Get(settings), bit);

    /// <summary>Sets or clears one bit and keeps the other: Overlay on over Export gives Both.</summary>
    public static void Set(SpeebrunConsistencyTrackerModuleSettings settings, MetricDefinition metric, MetricOutput bit, bool on)
    {
        MetricOutput output = (MetricOutput)metric.Get(settings);
        metric.Set(settings, (MetricOutputChoice)(on ? output | bit : output & ~bit));
    }

    public static void SetAll(SpeebrunConsistencyTrackerModuleSettings settings, MetricOutput bit, bool on)
    {
        foreach (MetricDefinition metric in MetricTable.All)
            Set(settings, metric, bit, on);
    }

    /// <summary>Puts the bit of every metric back to its default, leaving the other bit as it is.</summary>
    public static void ApplyDefaults(SpeebrunConsistencyTrackerModuleSettings settings, MetricOutput bit)
    {
        foreach (MetricDefinition metric in MetricTable.All)
            Set(settings, metric, bit, MetricHelper.IsMetricEnabled(metric.Default, bit));
    }
}
