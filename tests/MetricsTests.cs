/*
 * Checks each metric's formatted segment value and per-room values on one fixed session. Each
 * metric is found by its label key in MetricTable.All and computed with a new MetricContext. Every
 * test resets the settings first, because the percentile, target time and output choices live
 * there and change the results. The last tests check MetricToggles bit handling and the overlay
 * text built from the switched-on metrics.
 */
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Celeste.Mod.SpeebrunConsistencyTracker.Metrics;
using Celeste.Mod.SpeebrunConsistencyTracker.UI;
using Xunit;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Tests;

public class MetricsTests
{
    // Segments 45, 48, 46 and 50 in that order, and a reset in the second room of the fourth try.
    private static PracticeSession Session() => new Recorder(Guid.NewGuid().ToString()).Play(
        [10, 15, 20], [12, 14, 22], [11, 16, 19], [9], [10, 15, 25]);

    /// <summary>
    /// Single throws if no metric or several share the key, so each lookup also checks that label
    /// keys are unique.
    /// </summary>
    private static MetricResult Compute(PracticeSession session, string labelKey) =>
        MetricTable.All.Single(m => m.LabelKey == labelKey).Compute(session, new MetricContext(), true);

    private static void Is(PracticeSession session, string labelKey, string segment, params string[] rooms)
    {
        var result = Compute(session, labelKey);
        Assert.Equal(segment, result.Value);
        Assert.Equal(rooms, result.RoomValues);
    }

    [Fact]
    public void TimesMetrics()
    {
        var settings = Recorder.FreshSettings();
        var session = Session();
        // Room 1 holds 10, 12, 11, 9 and 10 (the reset run reached it), giving 52/5 = 10.4. The
        // segment average is 189/4 = 47.25 over the four completed runs.
        Is(session, "SCT_AVERAGE", "47.250", "10.400", "15.000", "21.500");
        Is(session, "SCT_MEDIAN", "47.000", "10.000", "15.000", "21.000");
        Is(session, "SCT_MINIMUM", "45.000", "9.000", "14.000", "19.000");
        Is(session, "SCT_MAXIMUM", "50.000", "12.000", "16.000", "25.000");
        Is(session, "SCT_SOB", "42.000", "9.000", "14.000", "19.000");
        Is(session, "SCT_BEST_SPLIT", "45.000", "9.000", "25.000", "45.000");
        settings.PercentileValue = PercentileChoice.P90;
        // P90 interpolates between sorted values. For the segments 45, 46, 48, 50 the position is
        // 0.9·3 = 2.7, giving 48 + 0.7·2 = 49.4. For room 1 (9, 10, 10, 11, 12) the position is
        // 3.6, giving 11.6.
        Is(session, "SCT_PERCENTILE", "49.400", "11.600", "15.700", "24.100");
        // A session with no attempts gives "-" instead of a number.
        Assert.Equal("-", Compute(new PracticeSession(3), "SCT_AVERAGE").Value);
    }

    [Fact]
    public void SpreadMetrics()
    {
        Recorder.FreshSettings();
        var session = Session();
        // Sample deviation with n−1: the squared distances from 47.25 sum to 14.75, and √(14.75/3)
        // ≈ 2.217.
        Is(session, "SCT_STANDARD_DEVIATION", "2.217", "1.140", "0.816", "2.645");
        // The distances from the median 47 are 2, 1, 1 and 3, and their median is 1.5. Relative
        // MAD divides by the median: 1.5/47 = 3.19%. The coefficient of variation divides the
        // deviation by the mean: 2.217/47.25 = 4.69%.
        Is(session, "SCT_MAD", "1.500", "1.000", "0.500", "1.500");
        Is(session, "SCT_RELATIVE_MAD", "3.19%", "10.00%", "3.33%", "7.14%");
        Is(session, "SCT_COEFFICIENT_OF_VARIATION", "4.69%", "10.96%", "5.44%", "12.31%");
        // Interpolated quartiles of 45, 46, 48, 50 are 45.75 and 48.5, so the IQR is 2.75.
        Is(session, "SCT_IQR", "2.750", "1.000", "0.500", "3.000");
        // This is the slope of the segment times against their order. For 45, 48, 46, 50 at
        // positions 0–3, the slope is 6.5/5 = 1.3 seconds per run.
        Is(session, "SCT_LINEAR_REGRESSION", "1.300", "-0.300", "0.200", "1.200");
        // One time has no spread.
        Assert.Equal("-", Compute(new Recorder(Guid.NewGuid().ToString()).Play([10, 15, 20]), "SCT_STANDARD_DEVIATION").Value);
    }

    [Fact]
    public void RunMetrics()
    {
        var settings = Recorder.FreshSettings();
        var session = Session();
        // Five runs entered rooms 1 and 2, and only four reached room 3, since the reset happened
        // in room 2.
        Is(session, "SCT_TOTAL_RUN_COUNT", "5", "5", "5", "4");
        Is(session, "SCT_COMPLETED_RUN_COUNT", "4", "5", "4", "4");
        Is(session, "SCT_DNF_COUNT", "1", "0", "1", "0");
        Is(session, "SCT_RESET_RATE", "20.00%", "0.00%", "20.00%", "0.00%");
        Is(session, "SCT_GOLD_RATE", "0.00%", "25.00%", "33.33%", "33.33%");
        Assert.Equal("-", Compute(session, "SCT_SUCCESS_RATE").Value);
        settings.SetTargetTime(TimeSpan.FromSeconds(47));
        // With the target at 47, the runs of 45 and 46 succeed, giving 2 of the 5 runs, or 40%. No
        // per-room value is given.
        Is(session, "SCT_SUCCESS_RATE", "40.00%", "-", "-", "-");
    }

    [Fact]
    public void ExportOnlyMetrics()
    {
        Recorder.FreshSettings();
        var session = Session();
        Is(session, "SCT_RESET_SHARE", "-", "0.00%", "100.00%", "0.00%");
        var dependency = Compute(session, "SCT_ROOM_DEPENDENCY").RoomValues;
        Assert.Equal("-", dependency[2]);
        Assert.InRange(double.Parse(dependency[0], System.Globalization.CultureInfo.InvariantCulture), -1, 1);
        Assert.StartsWith("Single peak at", Compute(session, "SCT_MULTIMODAL_TEST").Value);
        Assert.Equal("-", Compute(new Recorder(Guid.NewGuid().ToString()).Play([10, 15, 20], [10, 15, 21]), "SCT_MULTIMODAL_TEST").Value);
    }

    [Fact]
    public void TogglesSetOneOutputBitAndRestoreDefaults()
    {
        var settings = Recorder.FreshSettings();
        var worst = MetricTable.All.Single(m => m.LabelKey == "SCT_MAXIMUM");
        MetricToggles.Set(settings, worst, MetricOutput.Overlay, true);
        MetricToggles.Set(settings, worst, MetricOutput.Export, true);
        // Switching on both output bits for the same metric gives Both.
        Assert.Equal(MetricOutputChoice.Both, settings.Maximum);

        MetricToggles.SetAll(settings, MetricOutput.Export, false);
        // The bulk switch clears only the export bit. Maximum keeps Overlay, Minimum falls to Off,
        // and the plain bool BestSplit becomes false.
        Assert.Equal((MetricOutputChoice.Overlay, MetricOutputChoice.Off, false), (settings.Maximum, settings.Minimum, settings.BestSplit));
        Assert.All(MetricTable.All, m => Assert.False(MetricToggles.Get(settings, m, MetricOutput.Export)));

        MetricToggles.ApplyDefaults(settings, MetricOutput.Export);
        MetricToggles.ApplyDefaults(settings, MetricOutput.Overlay);
        Assert.All(MetricTable.All, m => Assert.Equal(m.Default, m.Get(settings)));
        // The groups hold every shown metric once, in menu slot order; the export-only ones are sections.
        Assert.Equal(["SCT_AVERAGE", "SCT_MEDIAN", "SCT_MINIMUM", "SCT_MAXIMUM", "SCT_PERCENTILE", "SCT_SOB"],
            MetricToggles.Groups[0].Metrics.Select(m => m.LabelKey));
        Assert.Equal(["SCT_RESET_SHARE", "SCT_MULTIMODAL_TEST", "SCT_ROOM_DEPENDENCY", "SCT_BEST_SPLIT"],
            MetricToggles.ExportSections.Select(s => s.LabelKey));
    }

    [Fact]
    public void OverlayListsExactlyTheMetricsSwitchedOnForIt()
    {
        var settings = Recorder.FreshSettings();
        var session = Session();
        TextOverlay.SetTextOrientation(StatTextOrientation.Vertical);
        // With fresh settings the overlay shows exactly these six metrics, one per line in
        // vertical mode.
        Assert.Equal("avg: 47.250\nmed: 47.000\nsob: 42.000\nstd: 2.217\ntotal: 5\ncompleted: 4", TextOverlay.Text(session));

        settings.SetTargetTime(TimeSpan.FromSeconds(47));
        settings.Average = MetricOutputChoice.Export;
        // Average is written straight to the field, so the settings hash is invalidated before the
        // text is rebuilt.
        MetricEngine.InvalidateSettingsHash();
        TextOverlay.SetTextOrientation(StatTextOrientation.Horizontal);
        // The target time adds the success line, and the Export-only Average drops out of the
        // overlay.
        Assert.Equal("success: 40.00%   |   med: 47.000   |   sob: 42.000   |   std: 2.217   |   total: 5   |   completed: 4",
            TextOverlay.Text(session));
    }
}
