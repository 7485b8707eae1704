/*
 * Draws a box plot with one column per room and a last column for the whole segment, using times
 * that are sorted once when the chart is built. Each data redraw works out the five figures of
 * every drawn room and of the segment, turns them into heights and paints the boxes: room boxes on
 * the scrolled layer, the segment box on the fixed one. A hover, whether found under the cursor or
 * from a saved key, is looked up in the same columns array. The hovered box's outline and figure
 * labels are drawn into cached sketches for each column, which are rebuilt when they go stale or
 * the scroll shift changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.CelesteCharts;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;
using Celeste.Mod.SpeebrunConsistencyTracker.Entities;
using Celeste.Mod.SpeebrunConsistencyTracker.Metrics;
using Celeste.Mod.SpeebrunConsistencyTracker.Utility;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

/// <summary>The Box Plot: one column per room plus one for the whole segment.</summary>
internal sealed class BoxChart : RoomColumnsChart
{
    /// <summary>A column's five figures and the heights they are drawn at.</summary>
    private readonly record struct Column(long Min, long Q1, long Median, long Q3, long Max, BoxMarks Marks);

    private readonly List<List<TimeTicks>> _roomTimes;
    private readonly List<TimeTicks> _segmentTimes;

    private const string BoxKey = "box:";
    private const string SegmentKey = "box:segment";

    private Column?[] _columns = [];
    private Sketch[] _outlines = [];
    private Sketch[] _stats = [];
    private float[] _builtFor = [];

    public BoxChart(List<List<TimeTicks>> roomTimes, List<TimeTicks> segmentTimes)
        : base(Dialog.Clean("SCT_CHART_BOX_PLOT_TITLE"), ChartOptions.BoxPlotRelative)
    {
        // Each room's list is copied and sorted in ascending order because FiveOf reads the
        // minimum and maximum from the two ends and the percentiles from sorted positions.
        _roomTimes = [.. roomTimes.Select(r => (List<TimeTicks>)[.. r.OrderBy(t => t)])];
        _segmentTimes = [.. segmentTimes.OrderBy(t => t)];
    }

    internal override ChartHelp Help => new("SCT_HINT_SUB_BOX", "SCT_HINT_ABOUT_BOX", "SCT_HINT_MOUSE_BOX");
    protected override int Rooms => _roomTimes.Count;
    protected override string RoomName(int room) => RoomLabels.For(room);
    protected override List<TimeTicks> SortedRoomTimes(int room) => _roomTimes[room];
    protected override List<TimeTicks> SortedSegmentTimes => _segmentTimes;
    protected override float ColumnFill => 0.4f;

    protected override void OnModeChosen(bool relative) => ChartOptions.BoxPlotRelative = relative;

    protected override void DrawData(ChartStyle style)
    {
        // The arrays only grow when the room count outgrows them; Array.Resize keeps the existing
        // sketches so they can be reused, while _builtFor is replaced because it is refilled just
        // below.
        if (_builtFor.Length < Rooms + 1)
        {
            Array.Resize(ref _outlines, Rooms + 1);
            Array.Resize(ref _stats, Rooms + 1);
            _builtFor = new float[Rooms + 1];
        }

        // The highlights are cached Sketches, so every redraw of the data marks them stale to be rebuilt.
        Array.Fill(_builtFor, float.NaN);

        ChartPalette palette = ChartPalette.Current;
        ChartStyle roomStyle = style with
        {
            Data = GameCanvas.ToRgba(palette.Room),
            BoxFill = GameCanvas.ToRgba(palette.RoomFill),
            Median = Rgba.White,
        };

        ChartStyle segmentStyle = style with
        {
            Data = GameCanvas.ToRgba(palette.Segment),
            BoxFill = GameCanvas.ToRgba(palette.SegmentFill),
            Median = Rgba.White,
        };
        // A null slot means no box is drawn or hit-tested for that column; the slot past the last
        // room holds the segment.
        _columns = new Column?[Rooms + 1];

        // Only rooms that are drawn get a column; the others stay empty.
        for (int room = 0; room < Rooms; room++)
        {
            if (RoomDrawn(room))
            {
                // The loop variable is copied so the lambda holds this room's index rather than
                // the shared variable.
                int captured = room;
                _columns[room] = FiveOf(_roomTimes[room], ticks => RoomAt(captured, ticks));
            }
        }

        // FiveOf reads sorted[0] and sorted[^1], so an empty segment list must not reach it.
        if (_segmentTimes.Count > 0)
        {
            _columns[SegmentColumn] = FiveOf(_segmentTimes, SegmentY.At);
        }

        for (int i = 0; i <= Rooms; i++)
        {
            if (_columns[i] is not { } column)
            {
                continue;
            }

            Paint.Box(i == SegmentColumn ? Sketch : Scrolled, Bands, i, column.Marks, i == SegmentColumn ? segmentStyle : roomStyle);
        }
    }

    /// <summary>The five figures of a sorted list of times; <paramref name="at"/> is what turns a time into a height.</summary>
    private static Column FiveOf(List<TimeTicks> sorted, Func<long, float> at)
    {
        // Precondition: the list is non-empty and ascending, so for times 10, 20, 30 the minimum
        // is 10 and the maximum is 30.
        long min = sorted[0].Ticks;
        long max = sorted[^1].Ticks;
        long q1 = MetricHelper.ComputePercentile(sorted, 25).Ticks;
        long median = MetricHelper.ComputePercentile(sorted, 50).Ticks;
        long q3 = MetricHelper.ComputePercentile(sorted, 75).Ticks;

        return new Column(min, q1, median, q3, max, new BoxMarks(at(min), at(q1), at(median), at(q3), at(max), []));
    }

    /// <summary>
    /// With 5 rooms, column 5 becomes "box:segment" and column 2 becomes "box:2".
    /// </summary>
    internal static string KeyOf(int column, int rooms) => column == rooms ? SegmentKey : BoxKey + column;
    /// <summary>
    /// Inverse of KeyOf; "box:2" gives 2, "box:7" with 5 rooms gives -1, and a null key gives -1
    /// through the ?. and ?? false.
    /// </summary>
    internal static int ColumnOf(string key, int rooms) => key == SegmentKey ? rooms : (key?.StartsWith(BoxKey) ?? false) && int.TryParse(key.AsSpan(BoxKey.Length), out int column) && column >= 0 && column < rooms ? column : -1;

    /// <summary>The hovered box is the one whose full extent, whiskers included, is under the cursor.</summary>
    public override HoverInfo? HitTest(Vector2 mouseHudPos)
    {
        EnsureBuilt();

        if (!Plot.Contains(mouseHudPos.X, mouseHudPos.Y))
        {
            return null;
        }

        // The band is found with the scroll shift applied, so a scrolled room column is hit where
        // it appears on screen.
        int index = Bands.IndexAt(mouseHudPos.X, Shift);

        if (index < 0 || _columns[index] is not { } column)
        {
            return null;
        }

        float left = Bands.BarStart(index) - ShiftOf(index);

        // High is the maximum's height and Low the minimum's, so the cursor hits the box only when
        // it lies between them and within the bar's width.
        if (mouseHudPos.X < left || mouseHudPos.X > left + Bands.BarWidthOf(index) || mouseHudPos.Y < column.Marks.High || mouseHudPos.Y > column.Marks.Low)
        {
            return null;
        }

        return InfoOf(index);
    }

    public override HoverInfo? Locate(string key)
    {
        EnsureBuilt();

        int index = ColumnOf(key, Rooms);

        if (index < 0 || _columns[index] is null)
        {
            return null;
        }

        // Only pin a hover for a box that is on screen; past either end it is hidden rather than clamped against the edge.
        float left = Bands.BarStart(index) - ShiftOf(index);

        // Only room columns are tested against the room area, because the segment column does not
        // scroll.
        if (index < Rooms && (left + Bands.BarWidthOf(index) <= RoomArea.X || left >= RoomArea.Right))
        {
            return null;
        }

        return InfoOf(index);
    }

    /// <summary>
    /// When LastHover reports a held hover for this column at this anchor, that hover is reused;
    /// otherwise a new one is kept, anchored at the box's centre on the plot's top edge.
    /// </summary>
    private HoverInfo InfoOf(int i) => LastHover(i, new Vector2(Bands.Centre(i) - ShiftOf(i), Plot.Y), out HoverInfo? held)
        ? held
        : KeepHover(new HoverInfo(string.Empty, new Vector2(Bands.Centre(i) - ShiftOf(i), Plot.Y), KeyOf(i, Rooms), i));

    /// <summary>Outlines the hovered box and sets out its five figures beside it; the outline follows the current scroll shift, while the figures stay where they were built.</summary>
    public override void DrawHighlight(HoverInfo info)
    {
        int i = info.Mark;

        // The stored Mark may not match the current columns, so it is range- and null-checked
        // before use.
        if (i < 0 || i >= _columns.Length || _columns[i] is not { } column)
        {
            return;
        }

        float shift = ShiftOf(i);

        // NaN never equals a number, so the NaN fill in DrawData always forces a rebuild here.
        if (_builtFor[i] != shift)
        {
            BuildHighlight(i, column, shift);
        }

        Area clip = i < Rooms ? RoomArea : Plot;

        // The outline is built without a shift and moved by -shift when drawn, but the stats were
        // built at the shift already, so they are drawn unmoved.
        GameCanvas.Draw(_outlines[i], -shift, 0f, clip);
        GameCanvas.Draw(_stats[i]);
    }

    private void BuildHighlight(int index, Column column, float shift)
    {
        _builtFor[index] = shift;

        // `??=` is the compiler's indexer form `_outlines[index] = _outlines[index] ?? new Sketch(...)`: it re-reads
        // the slot after evaluating the default rather than holding the value, which is the spurious CS8601 below, so
        // a `ref` localises the read we know is non-null instead.
        ref Sketch outline = ref _outlines[index];
        Sketch outlineSketch = outline ?? (outline = new Sketch(Sketch.Metrics)), statsSketch = _stats[index] ??= new Sketch(Sketch.Metrics);
        // Reused sketches are cleared so marks from the previous build do not pile up.
        outlineSketch.Clear();
        statsSketch.Clear();

        ChartStyle outlineStyle = Style with { Data = Rgba.White.Times(0.85f), BoxFill = Rgba.Transparent, Median = Rgba.White };

        Paint.Box(outlineSketch, Bands, index, column.Marks, outlineStyle);

        (string name, long value, float y)[] stats =
        [
            (Dialog.Clean("SCT_CHART_STAT_MAX"), column.Max, column.Marks.High),
            ("Q3", column.Q3, column.Marks.Q3),
            (Dialog.Clean("SCT_CHART_STAT_MEDIAN"), column.Median, column.Marks.Median),
            ("Q1", column.Q1, column.Marks.Q1),
            (Dialog.Clean("SCT_CHART_STAT_MIN"), column.Min, column.Marks.Low),
        ];

        // A tab separates the figure's name from its time.
        string[] texts = [.. stats.Select(s => $"{s.name}\t{new TimeTicks(s.value)}")];

        // Every row ends up with the height of the last text, so the labels all share one row
        // height.
        float width = 0f, height = 0f;
        foreach (string text in texts)
        {
            (float w, float h) = Paint.TooltipSize(statsSketch, text, Style);
            width = Math.Max(width, w);
            height = h;
        }

        // Each label starts at its figure's height; the bounds sit half a row inside the plot, so
        // a centred row never crosses its top or bottom.
        float[] ys = LabelColumn.Spread([.. stats.Select(s => s.y)], height, Plot.Y + (height / 2f), Plot.Bottom - (height / 2f));

        // The labels start 6 units to the right of the box's right edge at the shift they were
        // built for.
        float x = Bands.BarStart(index) - shift + Bands.BarWidthOf(index) + 6f;

        for (int i = 0; i < texts.Length; i++)
        {
            Paint.TooltipBox(statsSketch, texts[i], new Area(x, ys[i] - (height / 2f), width, height), Style);
        }
    }
}
