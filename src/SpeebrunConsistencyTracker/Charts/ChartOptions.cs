/*
 * Exposes each remembered chart choice as a property that reads the module settings directly and,
 * on write, applies and saves the change only when the value differs. MigratedBaseline maps an
 * older boolean onto the baseline enum.
 */
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

/// <summary>
/// The charts' remembered choices, read from and written to the mod's settings.
/// </summary>
internal static class ChartOptions
{
    /// <summary>
    /// The settings are read on every access, so these properties always follow the module's
    /// current settings object.
    /// </summary>
    private static SpeebrunConsistencyTrackerModuleSettings Settings => SpeebrunConsistencyTrackerModule.Settings;

    /// <summary>
    /// The comparison runs before the change, with the old value still in place, and is passed to
    /// Save as a plain flag.
    /// </summary>
    public static bool ScatterRelative { get => Settings.ChartScatterRelative; set => Save(Settings.ChartScatterRelative != value, () => Settings.ChartScatterRelative = value); }

    public static bool BoxPlotRelative { get => Settings.ChartBoxPlotRelative; set => Save(Settings.ChartBoxPlotRelative != value, () => Settings.ChartBoxPlotRelative = value); }

    public static bool ScatterSpread { get => Settings.ChartScatterSpread; set => Save(Settings.ChartScatterSpread != value, () => Settings.ChartScatterSpread = value); }

    public static bool HistogramMedian { get => Settings.ChartHistogramMedian; set => Save(Settings.ChartHistogramMedian != value, () => Settings.ChartHistogramMedian = value); }

    public static TrajectoryBaseline TrajectoryBaseline { get => Settings.ChartTrajectoryBaseline; set => Save(Settings.ChartTrajectoryBaseline != value, () => Settings.ChartTrajectoryBaseline = value); }

    /// <summary>Maps an older "against sum of best" setting onto the current baseline; otherwise the current baseline stands.</summary>
    internal static TrajectoryBaseline MigratedBaseline(bool againstSob, TrajectoryBaseline current) => againstSob ? TrajectoryBaseline.SumOfBest : current;

    public static bool TrajectoryWidget { get => Settings.TrajectoryWidget; set => Save(Settings.TrajectoryWidget != value, () => Settings.TrajectoryWidget = value); }

    /// <summary>The widget's corner, insets and size, as WidgetPlacement writes them.</summary>
    public static string TrajectoryWidgetPlacement { get => Settings.TrajectoryWidgetPlacement; set => Save(Settings.TrajectoryWidgetPlacement != value, () => Settings.TrajectoryWidgetPlacement = value); }

    public static WallScale WallScale { get => Settings.ChartWallScale; set => Save(Settings.ChartWallScale != value, () => Settings.ChartWallScale = value); }

    public static bool HelpOpen { get => Settings.ChartHelpOpen; set => Save(Settings.ChartHelpOpen != value, () => Settings.ChartHelpOpen = value); }

    /// <summary>Applies the change and saves the settings, but only when the value actually changed.</summary>
    internal static void Save(bool changed, System.Action change)
    {
        // Writing back the value already held does nothing, so repeated writes of the same choice
        // never cause a save.
        if (changed)
        {
            change();
            // The change runs first, so the save includes the new value.
            SpeebrunConsistencyTrackerModule.Instance.SaveSettings();
        }
    }
}
