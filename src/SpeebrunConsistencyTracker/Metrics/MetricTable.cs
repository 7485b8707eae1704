/*
 * Builds the fixed table of every consistency metric the tracker knows. Each entry ties a label
 * key, a CSV column header, an optional overlay name and a compute function to a getter and setter
 * on the module settings. It also records the default output choice, the menu group and the slot
 * inside that group. Shown covers metrics that can go to the overlay, the export or both, while
 * Exported stores a plain on/off setting and presents it as Export or Off. Percentile is written
 * out inline because its header and overlay name come from the settings, and the array is built
 * once as a static readonly field shared by every reader.
 */
using System;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Metrics {
    /// <summary>
    /// Exported wraps its bool setting in both directions: Get maps true to Export and false to
    /// Off, and Set stores whatever MetricHelper.IsMetricEnabled reports for the Export output of
    /// the chosen value, so an Exported metric never reports Overlay or Both through Get. Exported
    /// always puts the metric in MetricGroup.ExportOnly and leaves OverlayName and NeedsTarget
    /// unset. Only the success rate entry passes needsTarget: true.
    /// </summary>
    public static class MetricTable {
        // Metric with an overlay name and a selectable output choice.
        private static MetricDefinition Shown(string labelKey, string csvHeader, string overlayName,
            Func<PracticeSession, MetricContext, bool, MetricResult> compute,
            Func<SpeebrunConsistencyTrackerModuleSettings, MetricOutputChoice> get,
            Action<SpeebrunConsistencyTrackerModuleSettings, MetricOutputChoice> set,
            MetricOutputChoice defaultChoice, MetricGroup group, int menuSlot, bool needsTarget = false)
            => new MetricDefinition {
                LabelKey = labelKey,
                CsvHeader = _ => csvHeader,
                OverlayName = _ => overlayName,
                Compute = compute,
                Get = get,
                Set = set,
                Default = defaultChoice,
                Group = group,
                MenuSlot = menuSlot,
                NeedsTarget = needsTarget
            };

        // Export-only metric (CSV only, and only when toggled on).
        private static MetricDefinition Exported(string labelKey, string csvHeader,
            Func<PracticeSession, MetricContext, bool, MetricResult> compute,
            Func<SpeebrunConsistencyTrackerModuleSettings, bool> get,
            Action<SpeebrunConsistencyTrackerModuleSettings, bool> set,
            bool defaultOn, int menuSlot)
            => new MetricDefinition {
                LabelKey = labelKey,
                CsvHeader = _ => csvHeader,
                Compute = compute,
                Get = s => get(s) ? MetricOutputChoice.Export : MetricOutputChoice.Off,
                Set = (s, value) => set(s, MetricHelper.IsMetricEnabled(value, MetricOutput.Export)),
                Default = defaultOn ? MetricOutputChoice.Export : MetricOutputChoice.Off,
                Group = MetricGroup.ExportOnly,
                MenuSlot = menuSlot
            };

        /// <summary>
        /// Array order is not menu order: MenuSlot places an entry inside its Group. The slots here
        /// are unique per group and run from 0. For example, Times holds Average 0, Median 1, Best
        /// 2, Worst 3, Percentile 4 and Session SoB 5, and ExportOnly holds Reset Share 0,
        /// Multimodal Test 1, Room Dependency 2 and Best Split 3, so a new entry should take a free
        /// slot in its group to keep that pattern. The Percentile lambdas interpolate
        /// PercentileValue each time they are called, so changing that setting renames the column
        /// and overlay label without rebuilding the table.
        /// </summary>
        public static readonly MetricDefinition[] All = {
            Shown("SCT_SUCCESS_RATE", "Success Rate", "success", Metrics.SuccessRate,
                s => s.SuccessRate, (s, v) => s.SuccessRate = v, MetricOutputChoice.Both, MetricGroup.Runs, 0, needsTarget: true),
            Shown("SCT_AVERAGE", "Average", "avg", Metrics.Average,
                s => s.Average, (s, v) => s.Average = v, MetricOutputChoice.Both, MetricGroup.Times, 0),
            Shown("SCT_MEDIAN", "Median", "med", Metrics.Median,
                s => s.Median, (s, v) => s.Median = v, MetricOutputChoice.Both, MetricGroup.Times, 1),
            Shown("SCT_MINIMUM", "Best", "best", Metrics.Best,
                s => s.Minimum, (s, v) => s.Minimum = v, MetricOutputChoice.Export, MetricGroup.Times, 2),
            Exported("SCT_BEST_SPLIT", "Best Split", Metrics.BestSplit,
                s => s.BestSplit, (s, v) => s.BestSplit = v, defaultOn: true, menuSlot: 3),
            Shown("SCT_SOB", "Session SoB", "sob", Metrics.SumOfBest,
                s => s.SoB, (s, v) => s.SoB = v, MetricOutputChoice.Overlay, MetricGroup.Times, 5),
            Shown("SCT_MAXIMUM", "Worst", "worst", Metrics.Worst,
                s => s.Maximum, (s, v) => s.Maximum = v, MetricOutputChoice.Off, MetricGroup.Times, 3),
            Shown("SCT_STANDARD_DEVIATION", "Standard Deviation", "std", Metrics.StdDev,
                s => s.StandardDeviation, (s, v) => s.StandardDeviation = v, MetricOutputChoice.Both, MetricGroup.Spread, 0),
            Shown("SCT_COEFFICIENT_OF_VARIATION", "Relative StdDev", "RelSD", Metrics.CoefVariation,
                s => s.CoefficientOfVariation, (s, v) => s.CoefficientOfVariation = v, MetricOutputChoice.Off, MetricGroup.Spread, 1),
            Shown("SCT_MAD", "Median Absolute Deviation", "mad", Metrics.MedianAbsoluteDeviation,
                s => s.MedianAbsoluteDeviation, (s, v) => s.MedianAbsoluteDeviation = v, MetricOutputChoice.Off, MetricGroup.Spread, 2),
            Shown("SCT_RELATIVE_MAD", "Relative MAD", "RelMAD", Metrics.RelativeMAD,
                s => s.RelativeMAD, (s, v) => s.RelativeMAD = v, MetricOutputChoice.Off, MetricGroup.Spread, 3),
            new MetricDefinition {
                LabelKey = "SCT_PERCENTILE",
                CsvHeader = s => $"{s.PercentileValue}",
                OverlayName = s => $"{s.PercentileValue}",
                Compute = Metrics.Percentile,
                Get = s => s.Percentile,
                Set = (s, v) => s.Percentile = v,
                Default = MetricOutputChoice.Off,
                Group = MetricGroup.Times,
                MenuSlot = 4
            },
            Shown("SCT_IQR", "Interquartile Range", "iqr", Metrics.InterquartileRange,
                s => s.InterquartileRange, (s, v) => s.InterquartileRange = v, MetricOutputChoice.Off, MetricGroup.Spread, 4),
            Shown("SCT_TOTAL_RUN_COUNT", "Total Run Count", "total", Metrics.TotalRunCount,
                s => s.TotalRunCount, (s, v) => s.TotalRunCount = v, MetricOutputChoice.Both, MetricGroup.Runs, 2),
            Shown("SCT_COMPLETED_RUN_COUNT", "Completed Run Count", "completed", Metrics.CompletedRunCount,
                s => s.CompletedRunCount, (s, v) => s.CompletedRunCount = v, MetricOutputChoice.Both, MetricGroup.Runs, 1),
            Shown("SCT_DNF_COUNT", "Reset Count", "reset", Metrics.DnfCount,
                s => s.DnfCount, (s, v) => s.DnfCount = v, MetricOutputChoice.Off, MetricGroup.Runs, 3),
            Shown("SCT_RESET_RATE", "Reset Rate", "reset%", Metrics.ResetRate,
                s => s.ResetRate, (s, v) => s.ResetRate = v, MetricOutputChoice.Export, MetricGroup.Runs, 4),
            Exported("SCT_RESET_SHARE", "Reset Share", Metrics.ResetShare,
                s => s.ResetShare, (s, v) => s.ResetShare = v, defaultOn: false, menuSlot: 0),
            Shown("SCT_GOLD_RATE", "Gold Rate", "gold%", Metrics.GoldRate,
                s => s.GoldRate, (s, v) => s.GoldRate = v, MetricOutputChoice.Off, MetricGroup.Runs, 5),
            Shown("SCT_LINEAR_REGRESSION", "Trend Slope", "trend", Metrics.TrendSlope,
                s => s.LinearRegression, (s, v) => s.LinearRegression = v, MetricOutputChoice.Off, MetricGroup.Spread, 5),
            Exported("SCT_ROOM_DEPENDENCY", "Room Dependency", Metrics.RoomDependency,
                s => s.RoomDependency, (s, v) => s.RoomDependency = v, defaultOn: false, menuSlot: 2),
            Exported("SCT_MULTIMODAL_TEST", "Multimodal Test", Metrics.MultimodalTest,
                s => s.MultimodalTest, (s, v) => s.MultimodalTest = v, defaultOn: false, menuSlot: 1),
        };
    }
}
