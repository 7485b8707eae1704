/*
 * The tracker's settings, saved by the mod loader: the switch, the target time, the export and
 * overlay choices, the hotkeys, each metric's output, the chart colours and options, and the
 * trajectory widget.
 */
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Microsoft.Xna.Framework.Input;

namespace Celeste.Mod.SpeebrunConsistencyTracker;

/// <summary>
/// Everest saves and loads these public properties with the mod; the module reads them through its
/// Settings property and saves after menu changes and on menu close.
/// </summary>
public class SpeebrunConsistencyTrackerModuleSettings : EverestModuleSettings
{
    /// <summary>
    /// The pause menu's on/off row writes this and saves the settings at once.
    /// </summary>
    public bool Enabled { get; set; } = true;

    // Target time, typed as m:ss.fff in the menu.
    public int Minutes { get; set; }
    public int Seconds { get; set; }
    public int Milliseconds { get; set; }
    public MetricOutputChoice TargetTime { get; set; } = MetricOutputChoice.Overlay;

    /// <summary>
    /// Builds the time from the three fields; the TimeSpan constructor carries over values past
    /// their range, so Seconds = 75 with Minutes = 1 gives 2:15.
    /// </summary>
    public TimeSpan GetTargetTime() => new(0, 0, Minutes, Seconds, Milliseconds);

    /// <summary>
    /// Splits a time back into the three fields: minutes take the whole truncated total, so hours
    /// fold into them (1h05m12.300s gives 65, 12, 300), and anything finer than a millisecond is
    /// dropped.
    /// </summary>
    public void SetTargetTime(TimeSpan time)
    {
        // Casting TotalMinutes to int truncates toward zero, so 1:15.5 (1.258 minutes) keeps 1
        // here while Seconds and Milliseconds hold the remaining 15 and 500.
        Minutes = (int)time.TotalMinutes;
        Seconds = time.Seconds;
        Milliseconds = time.Milliseconds;
    }

    // Export
    public ExportChoice ExportMode { get; set; } = ExportChoice.Clipboard;
    public bool ExportWithSRT { get; set; }

    // Hotkeys of the commands that have no other trigger
    public ButtonBinding ButtonToggleCharts { get; set; } = new(0, Keys.F6);
    public ButtonBinding ButtonExport { get; set; } = new(0, Keys.F7);

    // Text overlay
    public bool OverlayEnabled { get; set; } = true;
    public StatTextPosition TextPosition { get; set; } = StatTextPosition.TopLeft;
    public StatTextOrientation TextOrientation { get; set; } = StatTextOrientation.Vertical;
    public int TextSize { get; set; } = 50;
    public int TextAlpha { get; set; } = 100;

    // Metrics, with MetricTable's defaults
    public MetricOutputChoice SuccessRate { get; set; } = MetricOutputChoice.Both;
    public MetricOutputChoice Average { get; set; } = MetricOutputChoice.Both;
    public MetricOutputChoice Median { get; set; } = MetricOutputChoice.Both;
    public MetricOutputChoice Minimum { get; set; } = MetricOutputChoice.Export;
    public bool BestSplit { get; set; } = true;
    public MetricOutputChoice SoB { get; set; } = MetricOutputChoice.Overlay;
    public MetricOutputChoice Maximum { get; set; } = MetricOutputChoice.Off;
    public MetricOutputChoice StandardDeviation { get; set; } = MetricOutputChoice.Both;
    public MetricOutputChoice CoefficientOfVariation { get; set; } = MetricOutputChoice.Off;
    public MetricOutputChoice MedianAbsoluteDeviation { get; set; } = MetricOutputChoice.Off;
    public MetricOutputChoice RelativeMAD { get; set; } = MetricOutputChoice.Off;
    public MetricOutputChoice Percentile { get; set; } = MetricOutputChoice.Off;
    public PercentileChoice PercentileValue { get; set; } = PercentileChoice.P90;
    public MetricOutputChoice InterquartileRange { get; set; } = MetricOutputChoice.Off;
    public MetricOutputChoice TotalRunCount { get; set; } = MetricOutputChoice.Both;
    public MetricOutputChoice CompletedRunCount { get; set; } = MetricOutputChoice.Both;
    public MetricOutputChoice DnfCount { get; set; } = MetricOutputChoice.Off;
    public MetricOutputChoice ResetRate { get; set; } = MetricOutputChoice.Export;
    public bool ResetShare { get; set; }
    public MetricOutputChoice GoldRate { get; set; } = MetricOutputChoice.Off;
    public MetricOutputChoice LinearRegression { get; set; } = MetricOutputChoice.Off;
    public bool RoomDependency { get; set; }
    public bool MultimodalTest { get; set; }

    // Chart colours, as RRGGBB hex
    public string RoomColorHex { get; set; } = "00FFFF";
    public string SegmentColorHex { get; set; } = "FFA500";
    public string PrimaryChartColorHex { get; set; } = "4169E1";
    public string SecondaryChartColorHex { get; set; } = "FFD700";
    public string TrajectoryBestColorHex { get; set; } = "FFD700";
    public string TrajectoryLastColorHex { get; set; } = "FF7F50";
    public string TrajectorySobColorHex { get; set; } = "9370DB";
    public string TargetColorHex { get; set; } = "32CD32";
    public string AheadColorHex { get; set; } = "32CD32";
    public string BehindColorHex { get; set; } = "FF4040";
    public int ChartOpacity { get; set; } = 60;
    public int TimeLossThresholdMs { get; set; } = 102;

    // Charts the overlay shows
    public bool ChartScatterEnabled { get; set; } = true;
    public bool ChartRoomHistogramEnabled { get; set; } = true;
    public bool ChartSegmentHistogramEnabled { get; set; } = true;
    public bool ChartDnfPercentEnabled { get; set; } = true;
    public bool ChartProblemRoomsEnabled { get; set; } = true;
    public bool ChartTimeLossEnabled { get; set; } = true;
    public bool ChartRunTrajectoryEnabled { get; set; } = true;
    public bool ChartBoxPlotEnabled { get; set; } = true;
    public bool ChartHistogramWallEnabled { get; set; } = true;

    // Chart options the charts remember
    public bool ChartScatterRelative { get; set; }
    public bool ChartBoxPlotRelative { get; set; }
    public bool ChartScatterSpread { get; set; }
    public bool ChartHistogramMedian { get; set; } = true;
    /// <summary>
    /// Choosing BestRun here does not guarantee that baseline: TrajectoryModel.Build measures
    /// against the average instead when the session has no completed run, and reports that in its
    /// Baseline.
    /// </summary>
    public TrajectoryBaseline ChartTrajectoryBaseline { get; set; } = TrajectoryBaseline.Average;
    public WallScale ChartWallScale { get; set; } = WallScale.Absolute;
    public bool ChartHelpOpen { get; set; } = true;

    // Trajectory widget
    public bool TrajectoryWidget { get; set; }
    public int TrajectoryWidgetOpacity { get; set; } = 80;
    public bool TrajectoryWidgetDelta { get; set; } = true;
    /// <summary>
    /// Holds the widget's placement as text.
    /// </summary>
    public string TrajectoryWidgetPlacement { get; set; } = "";
}
