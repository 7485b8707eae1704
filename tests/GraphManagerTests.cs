/*
 * Checks GraphManager, which owns the shown chart, the order of enabled chart slots and
 * rebuilding, against a fixed four-attempt session. Building the session makes GraphManager show a
 * chart, and settings changes such as enabled charts or colours make it rebuild; pins carry over
 * to the rebuilt chart. Label builds one chart type on a fresh session and reads the hover text at
 * a pin key. The charts turn the session into rates, losses against the best and histogram counts,
 * checked here as text.
 */
using Celeste.Mod.SpeebrunConsistencyTracker.Charts;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Attempts;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Entities;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Microsoft.Xna.Framework;
using Xunit;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Tests;

public class GraphManagerTests
{
    // R1: 10, 12, 11, 9; R2: 15, a reset, 16, 14; R3: 20, -, 19, 25; segments 45, 46, 48.
    private static PracticeSession Session() =>
        new Recorder(Guid.NewGuid().ToString()).Play([10, 15, 20], [12], [11, 16, 19], [9, 14, 25]);

    /// <summary>
    /// A room of -1 is passed for charts that cover the whole session rather than one room.
    /// </summary>
    private static string Label(GraphType type, int room, string key) =>
        GraphManager.Build(type, room, Session()).Locate(key)?.Label;

    [Fact]
    public void SlotsFollowTheEnabledChartsAndWrapRound()
    {
        var settings = Recorder.FreshSettings();
        settings.ChartRoomHistogramEnabled = settings.ChartDnfPercentEnabled = settings.ChartProblemRoomsEnabled =
            settings.ChartTimeLossEnabled = settings.ChartRunTrajectoryEnabled = settings.ChartBoxPlotEnabled = false;
        // Recording the session is what sets GraphManager.Shown.
        Session();
        Assert.IsType<ScatterChart>(GraphManager.Shown);
        GraphManager.Navigate(GraphManager.Shown, 1);
        Assert.IsType<HistogramChart>(GraphManager.Shown);
        GraphManager.Navigate(GraphManager.Shown, 1);
        Assert.IsType<HistogramWallChart>(GraphManager.Shown);
        GraphManager.Navigate(GraphManager.Shown, 1);
        // Navigation wraps: the third step from the scatter returns to it.
        Assert.IsType<ScatterChart>(GraphManager.Shown);
        GraphManager.Navigate(GraphManager.Shown, -1);
        Assert.IsType<HistogramWallChart>(GraphManager.Shown);

        // Switching a chart on keeps the shown one; the room histograms take one slot per room.
        settings.ChartRoomHistogramEnabled = true;
        GraphManager.RebuildEnabledSlots();
        Assert.IsType<HistogramWallChart>(GraphManager.Shown);
        GraphManager.Navigate(GraphManager.Shown, 2);
        // The bucket keys identify which histogram was reached: a 9-second bucket only exists in a
        // room view, a 45-second one in the segment view.
        Assert.NotNull(GraphManager.Shown.Locate("bucket:" + Recorder.Seconds(9).Ticks));
        GraphManager.Navigate(GraphManager.Shown, 3);
        Assert.NotNull(GraphManager.Shown.Locate("bucket:" + Recorder.Seconds(45).Ticks));
    }

    [Fact]
    public void DeleteRemovesThePinnedRunsAndTheChartIsRebuiltWithoutThem()
    {
        Recorder.FreshSettings();
        var session = Session();
        var chart = GraphManager.Shown;
        chart.Pins.Toggle(new HoverInfo("", Vector2.Zero, PinKey.ForSegment(0)));
        chart.Pins.Toggle(new HoverInfo("", Vector2.Zero, PinKey.ForRoom(3, 1)));
        // A segment pin deletes all rooms of attempt 0, while the room pin deletes only room 1 of
        // attempt 3.
        GraphManager.DeletePinnedRuns(chart, session);

        Assert.All(Enumerable.Range(0, 3), r => Assert.Equal(RoomCellState.Deleted, session.GetCell(0, r).State));
        Assert.Equal((RoomCellState.Completed, RoomCellState.Deleted), (session.GetCell(3, 0).State, session.GetCell(3, 1).State));
        // Only 46 remains: attempt 1 was a reset, and 45 and 48 each lost a room to deletion.
        Assert.Equal([Recorder.Seconds(46)], session.GetSegmentTimes());
        var rebuilt = GraphManager.Shown;
        Assert.NotSame(chart, rebuilt);
        Assert.Null(rebuilt.Locate(PinKey.ForSegment(0)));
        Assert.Null(rebuilt.Locate(PinKey.ForRoom(3, 1)));
        Assert.NotNull(rebuilt.Locate(PinKey.ForRoom(3, 0)));
    }

    [Fact]
    public void ShownChartIsRebuiltWithItsPinsAfterAColourChange()
    {
        var settings = Recorder.FreshSettings();
        Session();
        var chart = GraphManager.Shown;
        chart.Pins.Toggle(new HoverInfo("", Vector2.Zero, PinKey.ForSegment(0)));
        // Toggling a pin keeps the same chart.
        Assert.Same(chart, GraphManager.Shown);

        settings.RoomColorHex = "FF00FF";
        var rebuilt = GraphManager.Shown;
        Assert.NotSame(chart, rebuilt);
        Assert.Contains(rebuilt.Pins.Items, p => p.Key == PinKey.ForSegment(0));
        Assert.Same(rebuilt, GraphManager.Shown);
    }

    [Fact]
    public void RoomColumnChartsHoldEveryRunOfEachRoomAndTheCompletedSegments()
    {
        Recorder.FreshSettings();
        // Keys count attempts from zero while labels count runs from one; the reset attempt has
        // neither a segment nor its reset room.
        Assert.Equal("Run 2: 12.000", Label(GraphType.Scatter, -1, PinKey.ForRoom(1, 0)));
        Assert.Equal("Run 4: 48.000", Label(GraphType.Scatter, -1, PinKey.ForSegment(3)));
        Assert.Null(Label(GraphType.Scatter, -1, PinKey.ForSegment(1)));
        Assert.Null(Label(GraphType.Scatter, -1, PinKey.ForRoom(1, 1)));
        Assert.NotNull(Label(GraphType.BoxPlot, -1, "box:segment"));
    }

    [Fact]
    public void HistogramsCountARoomsRunsOrTheCompletedSegments()
    {
        Recorder.FreshSettings();
        // Room 1 has four runs, one of them 9 s, so 1 of 4 is 25%; two of the three completed
        // segments, 45 and 46, share a bucket: 66.7%.
        Assert.StartsWith("1 run (25.0%)\n[9.000, ", Label(GraphType.RoomHistogram, 0, "bucket:" + Recorder.Seconds(9).Ticks));
        Assert.StartsWith("2 runs (66.7%)\n[45.000, ", Label(GraphType.SegmentHistogram, -1, "bucket:" + Recorder.Seconds(45).Ticks));
    }

    [Fact]
    public void BarChartsShowResetsTimeLossAndSlowRuns()
    {
        var settings = Recorder.FreshSettings();
        // Group 1 is room 2, reset once in four runs; it holds every reset in the session.
        Assert.Equal("Reset rate: 25%", Label(GraphType.DnfPercent, -1, "group:1:p"));
        Assert.Equal("Share of all resets: 100%", Label(GraphType.DnfPercent, -1, "group:1:s"));
        // Room 3 ran 20, 19 and 25 against a best of 19: the mean 21.333 is 2.333 slower and the
        // median 20 is 1.000 slower.
        Assert.Equal("Average - best: +2.333", Label(GraphType.TimeLoss, -1, "group:2:p"));
        Assert.Equal("Median - best: +1.000", Label(GraphType.TimeLoss, -1, "group:2:s"));
        settings.TimeLossThresholdMs = 1020;
        // Room 1 runs 10, 12, 11 and 9 lose 1, 3, 2 and 0 against the best; two of four exceed
        // 1.020 s, which is 60 frames of 17 ms.
        Assert.Equal("Slow by more than 60f / 1.020s: 50%\nResets: 0%", Label(GraphType.ProblemRooms, -1, "bar:0"));
    }

    [Fact]
    public void PaletteComesFromTheColourSettings()
    {
        var settings = Recorder.FreshSettings();
        settings.RoomColorHex = "FF0000";
        settings.AheadColorHex = "#00FF00";
        settings.SegmentColorHex = "not a colour";
        settings.ChartOpacity = 50;
        var palette = ChartPalette.Current;
        // An unparsable hex gives white, a leading # is accepted, and an opacity of 50 scales the
        // fill by 0.5.
        Assert.Equal((Color.Red, Color.Red * 0.5f, Color.White), (palette.Room, palette.RoomFill, palette.Segment));
        Assert.Equal(Color.Lerp(new Color(0, 255, 0), Color.White, 0.5f), palette.AheadPale);
    }
}
