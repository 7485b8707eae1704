/*
 * The chart overlay. Its hotkey opens and closes it over the level; it shows one chart at a time,
 * from one slot per enabled chart type in GraphType order (the room histogram has one slot per
 * room). A slot's chart is built from the current session when it is first shown, and built again
 * once the session has recorded or deleted something or the chart colours changed, taking over the
 * view (hidden columns, pins, scroll) of the chart it replaces; another slot's session starts them
 * afresh. Each frame the shown chart's interaction either steps to the next or previous slot,
 * unless the chart steps itself, or deletes the pinned runs from the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;
using Celeste.Mod.SpeebrunConsistencyTracker.Entities;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Celeste.Mod.SpeebrunConsistencyTracker.Metrics;
using Celeste.Mod.SpeebrunConsistencyTracker.SessionManagement;
using Celeste.Mod.SpeebrunConsistencyTracker.Utility;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

internal static class GraphManager
{
    public static readonly ChartDefinition[] ChartDefinitions =
    [
        new(GraphType.Scatter, "SCT_GRAPH_SCATTER", s => s.ChartScatterEnabled, (s, v) => s.ChartScatterEnabled = v),
        new(GraphType.RoomHistogram, "SCT_GRAPH_ROOM_HISTOGRAM", s => s.ChartRoomHistogramEnabled, (s, v) => s.ChartRoomHistogramEnabled = v),
        new(GraphType.SegmentHistogram, "SCT_GRAPH_SEGMENT_HISTOGRAM", s => s.ChartSegmentHistogramEnabled, (s, v) => s.ChartSegmentHistogramEnabled = v),
        new(GraphType.DnfPercent, "SCT_GRAPH_DNF_PERCENT", s => s.ChartDnfPercentEnabled, (s, v) => s.ChartDnfPercentEnabled = v),
        new(GraphType.ProblemRooms, "SCT_GRAPH_PROBLEM_ROOMS", s => s.ChartProblemRoomsEnabled, (s, v) => s.ChartProblemRoomsEnabled = v),
        new(GraphType.TimeLoss, "SCT_GRAPH_TIME_LOSS", s => s.ChartTimeLossEnabled, (s, v) => s.ChartTimeLossEnabled = v),
        new(GraphType.RunTrajectory, "SCT_GRAPH_RUN_TRAJECTORY", s => s.ChartRunTrajectoryEnabled, (s, v) => s.ChartRunTrajectoryEnabled = v),
        new(GraphType.BoxPlot, "SCT_GRAPH_BOX_PLOT", s => s.ChartBoxPlotEnabled, (s, v) => s.ChartBoxPlotEnabled = v),
        new(GraphType.HistogramWall, "SCT_GRAPH_HISTOGRAM_WALL", s => s.ChartHistogramWallEnabled, (s, v) => s.ChartHistogramWallEnabled = v),
    ];

    /// <summary>The slots in navigation order; Room is -1 but for the room histograms.</summary>
    private static readonly List<(GraphType Type, int Room)> Slots = [];
    /// <summary>
    /// Each slot's chart and the session revision and palette it was built from; a chart of an older
    /// revision or palette is replaced when it is next shown.
    /// </summary>
    private static readonly Dictionary<(GraphType, int), (BaseChartOverlay Chart, int Revision, ChartPalette Palette)> Charts = new();
    private static int _shown;
    private static PracticeSession _session;

    public static bool IsOpen { get; private set; }

    /// <summary>The overlay has slots for a session.</summary>
    public static bool HasSession => _session != null;

    /// <summary>The hotkey's command: opens the overlay over the level, or closes it.</summary>
    public static void Toggle()
    {
        if (IsOpen)
            GraphInteractivity.Leave(Shown);
        IsOpen = !IsOpen;
    }

    /// <summary>Lays the slots out again from the enabled charts, staying on the shown chart's slot when it is
    /// still there.</summary>
    public static void RebuildEnabledSlots()
    {
        (GraphType, int)? shown = _shown < Slots.Count ? Slots[_shown] : null;
        Slots.Clear();
        SpeebrunConsistencyTrackerModuleSettings settings = SpeebrunConsistencyTrackerModule.Settings;
        foreach (ChartDefinition chart in ChartDefinitions.Where(c => c.Get(settings)))
        {
            if (chart.Type == GraphType.RoomHistogram)
                Slots.AddRange(Enumerable.Range(0, _session?.RoomCount ?? 0).Select(room => (chart.Type, room)));
            else
                Slots.Add((chart.Type, -1));
        }
        _shown = Math.Max(0, shown is { } slot ? Slots.IndexOf(slot) : 0);
    }

    /// <summary>Drops the charts of one type, so they are built afresh, with the settings of now, when next shown.</summary>
    public static void ClearChart(GraphType type)
    {
        foreach ((GraphType, int) key in Charts.Keys.Where(k => k.Item1 == type).ToList())
            Charts.Remove(key);
    }

    /// <summary>The chart on show, built or rebuilt for the current session as needed; null when there is none.</summary>
    internal static BaseChartOverlay Shown
    {
        get
        {
            PracticeSession session = SessionManager.CurrentSession;
            if (session != _session)
            {
                // Another slot's session: the old charts' attempts and rooms mean nothing here.
                _session = session;
                Charts.Clear();
                RebuildEnabledSlots();
            }
            if (session is null || Slots.Count == 0)
                return null;
            (GraphType, int) slot = Slots[Math.Min(_shown, Slots.Count - 1)];
            ChartPalette palette = ChartPalette.Current;
            if (Charts.TryGetValue(slot, out var built) && built.Revision == session.Revision && built.Palette == palette)
                return built.Chart;
            BaseChartOverlay chart = Build(slot.Item1, slot.Item2, session);
            if (built.Chart != null)
                chart.Replace(built.Chart, renumbered: false);
            Charts[slot] = (chart, session.Revision, palette);
            return chart;
        }
    }

    /// <summary>Runs the shown chart's controls for this frame and acts on what they ask.</summary>
    public static void Update()
    {
        if (!IsOpen || Shown is not { } chart)
            return;
        // While the trajectory widget is being placed, the mouse is the widget's.
        GraphInteraction interaction = GraphInteractivity.Update(chart, mouseTaken: TrajectoryWidget.Editing);
        if (interaction.DeleteRequested)
        {
            DeletePinnedRuns(chart, _session);
            GraphInteractivity.ClearPins(chart);
        }
        else if (interaction.NavigationSteps != 0)
        {
            Navigate(chart, interaction.NavigationSteps);
        }
    }

    /// <summary>Steps the chart, or when it does not step itself, the overlay to another slot, round the ends.</summary>
    internal static void Navigate(BaseChartOverlay chart, int steps)
    {
        if (chart.Step(steps))
            return;
        GraphInteractivity.Leave(chart);
        _shown = ((_shown + steps) % Slots.Count + Slots.Count) % Slots.Count;
    }

    public static void Render()
    {
        if (!IsOpen || Shown is not { } chart)
            return;
        chart.Render();
        GraphInteractivity.Render(chart);
    }

    /// <summary>A pinned segment deletes its whole attempt, a pinned room that room of the attempt.</summary>
    internal static void DeletePinnedRuns(BaseChartOverlay chart, PracticeSession session)
    {
        foreach (HoverInfo pin in chart.Pins.Items)
        {
            if (PinKey.TryParseSegment(pin.Key, out int attempt))
                session.Delete(attempt);
            else if (PinKey.TryParseRoom(pin.Key, out attempt, out int room))
                session.Delete(attempt, room);
        }
    }

    // ---------------------------
    // The charts, from the session
    // ---------------------------
    internal static BaseChartOverlay Build(GraphType type, int room, PracticeSession session)
    {
        SpeebrunConsistencyTrackerModuleSettings settings = SpeebrunConsistencyTrackerModule.Settings;
        int rooms = session.RoomCount;
        List<string> labels = [.. Enumerable.Range(0, rooms).Select(RoomLabels.For)];
        List<List<TimeTicks>> roomTimes = [.. Enumerable.Range(0, rooms).Select(session.GetRoomTimes)];
        List<TimeTicks> segment = session.GetSegmentTimes();
        string segmentName = Dialog.Clean("SCT_CHART_SEGMENT");
        switch (type)
        {
            case GraphType.Scatter:
                List<int> completed = [.. Enumerable.Range(0, session.AttemptCount).Where(session.IsCompleted)];
                List<List<int>> roomAttempts = [.. Enumerable.Range(0, rooms).Select(r =>
                    Enumerable.Range(0, session.AttemptCount).Where(a => session.GetCell(a, r).HasTime).ToList())];
                return new ScatterChart(roomTimes, roomAttempts, segment, completed, Target, SetTarget);
            case GraphType.RoomHistogram:
                return new HistogramChart(labels[room], roomTimes[room]);
            case GraphType.SegmentHistogram:
                return new HistogramChart(segmentName, segment, isSegment: true, target: Target);
            case GraphType.DnfPercent:
                return BarsChart.Percent(Dialog.Clean("SCT_CHART_DNF_TITLE"), labels,
                    [.. Enumerable.Range(0, rooms).Select(r => Percent(session.DnfPerRoom.GetValueOrDefault(r), session.TotalAttemptsPerRoom.GetValueOrDefault(r)))],
                    [.. Enumerable.Range(0, rooms).Select(r => Percent(session.DnfPerRoom.GetValueOrDefault(r), session.TotalDnfs))],
                    Dialog.Clean("SCT_CHART_RESET_RATE"), Dialog.Clean("SCT_CHART_RESET_SHARE"));
            case GraphType.ProblemRooms:
                return BarsChart.Stacked(labels,
                    [.. Enumerable.Range(0, rooms).Select(r => (double)Percent(session.DnfPerRoom.GetValueOrDefault(r), session.TotalAttemptsPerRoom.GetValueOrDefault(r)))],
                    Dialog.Clean("SCT_CHART_RESETS"),
                    Math.Clamp((int)Math.Round(settings.TimeLossThresholdMs / (double)BarsChart.FrameMs), BarsChart.MinThresholdFrames, BarsChart.MaxThresholdFrames),
                    frames => SlowRuns(session, roomTimes, frames));
            case GraphType.TimeLoss:
                RoomStats stats = RoomStats.Of(session, rooms);
                return BarsChart.Time(Dialog.Clean("SCT_CHART_TIME_LOSS_TITLE"), labels,
                    [.. Enumerable.Range(0, rooms).Select(r => stats.HasTime[r] ? stats.Averages[r] - stats.Bests[r] : 0)],
                    [.. Enumerable.Range(0, rooms).Select(r => stats.HasTime[r] ? MetricHelper.ComputePercentile(roomTimes[r].OrderBy(t => t).ToList(), 50).Ticks - stats.Bests[r] : 0)],
                    Dialog.Clean("SCT_CHART_AVERAGE_LOSS"), Dialog.Clean("SCT_CHART_MEDIAN_LOSS"));
            case GraphType.RunTrajectory:
                return new TrajectoryChart(session, rooms);
            case GraphType.BoxPlot:
                return new BoxChart(roomTimes, segment);
            default:
                return new HistogramWallChart(labels, roomTimes, segment, segmentName, Target);
        }
    }

    private static float Percent(int part, int whole) => whole == 0 ? 0f : 100f * part / whole;

    /// <summary>Per room, the share of the attempts that entered it and finished it more than the threshold behind
    /// the room's best.</summary>
    private static BarsChart.Retuned SlowRuns(PracticeSession session, List<List<TimeTicks>> roomTimes, int frames)
    {
        long threshold = TimeSpan.FromMilliseconds(frames * BarsChart.FrameMs).Ticks;
        List<double> slow = [.. roomTimes.Select((times, r) =>
        {
            long best = times.Count == 0 ? 0 : times.Min().Ticks;
            return (double)Percent(times.Count(t => t.Ticks - best > threshold), session.TotalAttemptsPerRoom.GetValueOrDefault(r));
        })];
        return new(DialogText.Format("SCT_CHART_PROBLEM_TITLE_FMT", BarsChart.ThresholdText(frames)), slow,
            DialogText.Format("SCT_CHART_SLOW_FMT", BarsChart.ThresholdText(frames)));
    }

    /// <summary>The target line's time, while the target line is on and a target is set.</summary>
    private static TimeTicks? Target()
    {
        SpeebrunConsistencyTrackerModuleSettings settings = SpeebrunConsistencyTrackerModule.Settings;
        long target = settings.GetTargetTime().Ticks;
        return MetricHelper.IsMetricEnabled(settings.TargetTime, MetricOutput.Overlay) && target > 0 ? new TimeTicks(target) : null;
    }

    /// <summary>The scatter chart's dragged target becomes the target time.</summary>
    private static void SetTarget(TimeTicks target)
    {
        SpeebrunConsistencyTrackerModule.Settings.SetTargetTime(TimeSpan.FromTicks(target.Ticks));
        SpeebrunConsistencyTrackerModule.Instance.SaveSettings();
        MetricEngine.InvalidateSettingsHash();
    }
}
