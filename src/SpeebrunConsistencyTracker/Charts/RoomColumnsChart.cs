/*
 * Lays out a chart whose room columns sit left of a divider and share one time axis, while the
 * segment's column sits right of it on its own axis. Build runs in a fixed order: hidden flags,
 * then column layout, then room medians and the left scale, then the right scale, then the
 * subclass's DrawData, and finally the labels. Subclasses use the scales and areas stored here to
 * place points, so RoomAt, SegmentY and the areas hold only after a build and only in the mode it
 * was built for. Input toggles the scale switch and, when zooming is allowed, two independent axis
 * zooms, and each change invalidates the chart.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.CelesteCharts;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;
using Celeste.Mod.SpeebrunConsistencyTracker.Entities;
using Celeste.Mod.SpeebrunConsistencyTracker.Metrics;
using Celeste.Mod.SpeebrunConsistencyTracker.Utility;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

/// <summary>
/// One vertical column per room followed by a final column for the whole segment, with a time axis for the rooms on the
/// left and one for the segment on the right.  Subclasses supply the room names, the times and the data drawn; this class
/// lays out the columns and the two axes.
/// </summary>
internal abstract class RoomColumnsChart : SketchChart {
    /// <summary>
    /// Two-choice switch: choice 0 is absolute times and choice 1 is relative to each room's
    /// median.
    /// </summary>
    private readonly BarSwitch _mode;
    /// <summary>
    /// Only the scale for the current mode is rebuilt, and RoomAt reads whichever one matches
    /// Relative.
    /// </summary>
    private Scale<long> _roomTimes;
    private Scale<double> _roomPercents;
    private readonly ButtonBar _bar = new ButtonBar(CaptureIds.ModeBar);
    /// <summary>
    /// One median per room, zero when the room has no times.
    /// </summary>
    private long[] _medians = Array.Empty<long>();
    /// <summary>
    /// One flag per column, segment included, refreshed on every build.
    /// </summary>
    private bool[] _hidden = Array.Empty<bool>();
    /// <summary>
    /// The room and segment axes keep separate zoom state, so each zooms and pans on its own.
    /// </summary>
    private AxisZoom _roomZoom = new AxisZoom(CaptureIds.RoomZoom, true);
    private AxisZoom _segmentZoom = new AxisZoom(CaptureIds.SegmentZoom, true);

    protected RoomColumnsChart(string title, bool relative) : base(title) {
        _bar.Caption(Dialog.Clean("SCT_CHART_SCALE"));
        _bar.Space(4f);
        _mode = _bar.Switch([Dialog.Clean("SCT_CHART_ABSOLUTE"), Dialog.Clean("SCT_CHART_RELATIVE")]);
        // This only sets the starting choice; later changes come from the player through
        // UpdateOwnControls.
        _mode.Choice = relative ? 1 : 0;
    }

    protected abstract int Rooms { get; }

    protected ButtonBar Foot => _bar;

    /// <summary>Index of the segment's column, after every room.</summary>
    protected int SegmentColumn => Rooms;

    /// <summary>
    /// Assigned on every build, and read by subclasses from DrawData onward.
    /// </summary>
    protected PinnedEndBands Bands { get; private set; } = null!;
    protected Area RoomArea { get; private set; }
    protected Area SegmentArea { get; private set; }
    protected Scale<long> SegmentY { get; private set; } = null!;
    protected bool Relative => _mode.Choice == 1;

    // The segment column is pinned and never scrolls.
    protected float ShiftOf(int column) => column >= Rooms ? 0f : Shift;

    protected virtual bool Zoomable => false;
    protected virtual long? AlsoOnSegmentAxis => null;

    /// <summary>
    /// Pans are folded in so that dragging an axis changes the revision even when the base state
    /// does not.
    /// </summary>
    internal override int Revision => HashCode.Combine(base.Revision, RoomPan, SegmentPan);
    protected float RoomPan => _roomZoom.PanPixels;
    protected float SegmentPan => _segmentZoom.PanPixels;
    protected bool Panning => _roomZoom.Panning || _segmentZoom.Panning;

    /// <summary>
    /// Callers check this before RoomAt, which divides by the room's median in relative mode.
    /// </summary>
    protected bool RoomDrawn(int room) => !_hidden[room] && SortedRoomTimes(room).Count > 0 && (!Relative || _medians[room] != 0L);

    /// <summary>
    /// Relative mode turns a time into a percentage of its room's median: 1,300 ticks against a
    /// median of 1,000 lands at 130 on the percent scale.
    /// </summary>
    protected float RoomAt(int room, long ticks)
        => Relative ? _roomPercents.At(100.0 * ticks / _medians[room]) : _roomTimes.At(ticks);

    protected virtual bool UpdateMarks(Pointer pointer) => false;

    protected abstract List<TimeTicks> SortedRoomTimes(int room);
    protected abstract List<TimeTicks> SortedSegmentTimes { get; }
    protected abstract float ColumnFill { get; }
    protected abstract void DrawData(ChartStyle style);

    /// <summary>Runs just after the scale changes, whichever button the player pressed.</summary>
    protected abstract void OnModeChosen(bool relative);
    protected abstract string RoomName(int room);

    /// <summary>
    /// Widens a time range by a tenth either side, in whole steps and at least one step, never below zero.  An empty range
    /// becomes zero to one step.
    /// </summary>
    private static (long Low, long High) Widened(long min, long max) {
        // Margins are always whole multiples of this step.
        const long step = Durations.CelesteFrameTicks;
        if (min > max) {
            max = step;
            min = 0;
        }
        // Example: min 1,000,000 and max 3,000,000 give a tenth of 200,000, about 1.18 steps,
        // rounded to 1, so the range becomes 830,000 to 3,170,000; min 100,000 and max 10,000,000
        // get 6 steps of margin and the low end is held at 0.
        long margin = Math.Max(step, step * (long)Math.Round((max - min) * 0.1 / step));
        return (Math.Max(0L, min - margin), max + margin);
    }

    /// <summary>
    /// Lays out the columns: all in one row when they are wide enough, otherwise the rooms share what is left beside a
    /// fixed-width segment column.
    /// </summary>
    private PinnedEndBands Columned() {
        const float min = 96f, segment = 200f;

        // First try: every room plus the segment share the full plot width with no minimum, so
        // rooms.Width is the width each band would get.
        HideableBands rooms = new HideableBands(Rooms + 1, Plot.X, Plot.Width, _hidden, 6f, ColumnFill, false, 0f);
        // With no rooms only the segment column exists, so this single-row layout is always taken.
        if (Rooms == 0 || rooms.Width >= min) {
            PlaceColumns(Plot.X, Plot.Width, 0f, false);
            return new PinnedEndBands(rooms, Rooms, Plot.X, rooms.BandStart(Rooms), rooms.Width, ColumnFill);
        }

        // Otherwise the segment keeps a fixed 200-pixel column at the right and the rooms share
        // the rest, each at least 96 pixels wide, so their content can outgrow the space and
        // scroll.
        float roomsWidth = Plot.Width - segment;
        // Only the room flags are passed, since the segment is placed separately.
        bool[] hidden = _hidden[..Rooms];
        HideableBands roomBands = new HideableBands(Rooms, Plot.X, roomsWidth, hidden, 6f, ColumnFill, false, min);
        PlaceColumns(Plot.X, roomsWidth, roomBands.ContentLength, !Zoomable);
        return new PinnedEndBands(roomBands, Rooms, Plot.X, Plot.Right - segment, segment, ColumnFill);
    }

    /// <summary>
    /// With no segment times and no extra value, min and max stay inverted and Widened gives its
    /// empty range; a lone extra value makes a zero-wide range that Widened pads by one step.
    /// </summary>
    private (long Low, long High) SegmentRange() {
        List<TimeTicks> times = SortedSegmentTimes;
        long min = long.MaxValue;
        long max = long.MinValue;
        if (times.Count > 0) {
            min = times[0].Ticks;
            max = times[^1].Ticks;
        }
        // A positive extra value is also drawn on the segment axis, so the range stretches to
        // include it.
        if (AlsoOnSegmentAxis is { } also && also > 0) {
            min = Math.Min(min, also);
            max = Math.Max(max, also);
        }
        return Widened(min, max);
    }

    protected override (float Left, float Right) SideMargins(ChartStyle style) {
        (float left, float right) = base.SideMargins(style);
        // Uses the same tick count as Build, so the labels measured here match the labels drawn.
        const int n = 13;
        const float gap = 6f;

        long min = long.MaxValue;
        long max = long.MinValue;
        for (int room = 0; room < Rooms; room++) {
            List<TimeTicks> times = SortedRoomTimes(room);
            if (times.Count == 0) continue;
            min = Math.Min(min, times[0].Ticks);
            max = Math.Max(max, times[^1].Ticks);
        }
        // Widened as the axis will be, so the margin fits the labels it will carry.
        if (min <= max) {
            (long low, long high) = Widened(min, max);
            left = Math.Max(left, Paint.YLabelWidth(Sketch, Durations.Times.Ticks(low, high, n), style) + style.LabelGap + gap);
        }

        (long low2, long high2) = SegmentRange();
        // The right margin is sized from the unzoomed segment range.
        right = Math.Max(right, Paint.YRightWidth(Sketch, Durations.Times.Ticks(low2, high2, n), style) + gap);
        return (left, right);
    }

    protected sealed override void Build(ChartStyle style) {
        ChartPalette p = ChartPalette.Current;
        Rgba roomTicks = GameCanvas.ToRgba(p.Room);
        Rgba segmentTicks = GameCanvas.ToRgba(p.Segment);

        // Flags must be read before Columned, which lays the bands out around them; the segment
        // column can never be hidden.
        _hidden = HiddenFlags(Rooms + 1);
        _hidden[Rooms] = false;
        Bands = Columned();
        // The start of the segment band is the divider between the room area and the segment area.
        float divider = Bands.BandStart(Rooms);
        RoomArea = Plot with { Width = divider - Plot.X };
        SegmentArea = new Area(divider, Plot.Y, Plot.Right - divider, Plot.Height);

        const int n = 13;
        ChartStyle left = style with { Label = style.Label with { Colour = roomTicks } };
        // Medians are taken for hidden rooms too, but only visible rooms widen the absolute axis.
        _medians = new long[Rooms];
        long min = long.MaxValue, max = long.MinValue;
        for (int room = 0; room < Rooms; room++) {
            List<TimeTicks> times = SortedRoomTimes(room);
            if (times.Count == 0) continue;
            _medians[room] = MetricHelper.ComputePercentile(times, 50).Ticks;
            if (_hidden[room]) continue;
            min = Math.Min(min, times[0].Ticks);
            max = Math.Max(max, times[^1].Ticks);
        }
        if (Relative) {
            // Every absolute room spans the same band, so minutes line up against minutes.  Here each room spans from its
            // fastest to its slowest attempt instead, against its own median, so only their spread is comparable.
            var spreads = new List<List<TimeTicks>>();
            for (int room = 0; room < Rooms; room++) {
                if (_hidden[room]) continue;
                spreads.Add(SortedRoomTimes(room));
            }
            (double min2, double max2) = MetricHelper.RelativeRange(spreads);
            (min2, max2) = _roomZoom.Range(Numbers.Percent, min2, max2);
            _roomPercents = new Scale<double>(Numbers.Percent, min2, max2, Plot.Bottom, Plot.Y);
            Paint.YAxis(Sketch, RoomArea, _roomPercents.Ticks(n), left);

            // The median line every room shares.
            float median = MathF.Round(_roomPercents.At(100.0));
            if (median >= Plot.Y && median <= Plot.Bottom)
                Sketch.Fill(new Area(RoomArea.X, median - 1, RoomArea.Width, 2f), Rgba.Yellow.Times(0.5f));
        } else {
            (long min2, long max2) = Widened(min, max);
            (min2, max2) = _roomZoom.Range(Durations.Times, min2, max2);
            _roomTimes = new Scale<long>(Durations.Times, min2, max2, Plot.Bottom, Plot.Y);
            Paint.YAxis(Sketch, RoomArea, _roomTimes.Ticks(n), left);
        }

        (long low, long high) = SegmentRange();
        (low, high) = _segmentZoom.Range(Durations.Times, low, high);
        SegmentY = new Scale<long>(Durations.Times, low, high, Plot.Bottom, Plot.Y);
        var ticks = SegmentY.Ticks(n);
        // Right-axis grid lines span only the segment column and never cross the room columns.
        foreach (PlacedTick<long> tick in ticks)
            Sketch.Fill(new Area(SegmentArea.X, MathF.Round(tick.At), SegmentArea.Width, 1f), style.Grid);
        Paint.YAxisRight(Sketch, Plot, ticks, style, style.Label with { Colour = segmentTicks });

        // The scale switch is centred on the panel's bottom edge, six pixels up.
        _bar.Place(Sketch.Metrics, style, Panel.X + Panel.Width / 2f, Panel.Bottom - 6f, 0.5f, 1f, Panel);
        // Data is drawn before the divider, the hidden-column stubs and the axis lines, so those
        // sit on top of it.
        DrawData(style);
        Sketch.Fill(new Area(MathF.Round(divider), Plot.Y, 2f, Plot.Height), GameCanvas.ToRgba(Color.Gray * 0.85f));
        DrawHiddenStubs(Bands.Scrolling);
        DrawAxisLines(true);

        var labels = new string[Bands.Scrolling.Count];
        // Only the segment column gets text in ends, so a pass over all the bands names just the
        // segment.
        var ends = new string[Rooms + 1];
        for (int i = 0; i < labels.Length; i++)
            labels[i] = i < Rooms ? RoomName(i) : "";
        for (int i = 0; i <= Rooms; i++)
            ends[i] = i < Rooms ? "" : Dialog.Clean("SCT_CHART_SEGMENT");

        Paint.BandLabels(Scrolled, Bands.Scrolling, labels, Plot.Bottom, style, Columns.Scrolls ? LabelFit.Shorten : LabelFit.Thin);
        // When the columns scroll, the segment is labelled inside its own fixed area on the
        // unscrolled sketch; otherwise it is labelled as the last band with staggered placement.
        if (Columns.Scrolls)
            Paint.BandLabels(Sketch, new Bands(1, SegmentArea.X, SegmentArea.Width, 0.7f, false, 0f), [ends[Rooms]], Plot.Bottom, style, LabelFit.Shorten);
        else
            Paint.BandLabels(Sketch, Bands, ends, Plot.Bottom, style, LabelFit.Stagger);
    }

    protected override void DrawOver() {
        // Strips cover only the room columns, between the edges of the room area, moved by the
        // scroll shift.
        DrawStrips(Bands.Scrolling, Shift, RoomArea.X, RoomArea.Right, false);
    }

    protected override bool UpdateOwnControls(Pointer pointer) {
        _bar.Update(pointer);
        // A scale switch notifies the subclass, resets the room zoom (its range was in the other
        // mode's units) and forces a rebuild.
        if (_mode.Changed) {
            OnModeChosen(Relative);
            _roomZoom.Reset();
            Invalidate();
        }
        // Non-short-circuit | lets the marks, the bar and the columns all see the pointer on every
        // update, whichever one claims it.
        bool handled = UpdateMarks(pointer) | _bar.Contains(pointer.X, pointer.Y) | UpdateColumns(pointer);
        if (!Zoomable) return handled;

        _roomZoom.Update(pointer, RoomArea);
        _segmentZoom.Update(pointer, SegmentArea);
        if (_roomZoom.Changed || _segmentZoom.Changed)
            Invalidate();
        // A pan in progress counts as handled even when no other control took the pointer.
        return handled || Panning;
    }

    protected override bool IsZoomed => _roomZoom.Zoomed || _segmentZoom.Zoomed;

    internal override void TakeViewFrom(BaseChartOverlay previous) {
        base.TakeViewFrom(previous);
        if (previous is RoomColumnsChart other) {
            // Zoom carries over only from another room-column chart, whose axes match these.
            _roomZoom = other._roomZoom;
            _segmentZoom = other._segmentZoom;
        }
    }

    protected override void ResetZoom() {
        _roomZoom.Reset();
        _segmentZoom.Reset();
        Invalidate();
    }

    /// <summary>
    /// The room zoom's cursor is shown while either axis is panning.
    /// </summary>
    internal override CursorShape Cursor => Panning ? _roomZoom.Cursor : base.Cursor;

    protected override void DrawOwnControls() {
        GameCanvas.Draw(_bar.Sketch);
    }

    public override int? ColumnHitTest(Vector2 mousePos) {
        // Bands is assigned only in Build, so hit testing builds first.
        EnsureBuilt();
        return StripAt(Bands.Scrolling, mousePos, Shift, RoomArea.X, RoomArea.Right, false);
    }
}
