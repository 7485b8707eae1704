/*
 * Builds a wall of small time histograms, one leading tile for the whole segment followed by one
 * per room, laid out two per row on a scrolling sheet, and lets a clicked tile open into a full
 * HistogramChart. The constructor sorts every column once. Build then lays out the grid, picks the
 * rooms' axis from the chosen scale and draws every tile into a content sketch. DrawOver paints
 * the scroll bar, hover outline and opening blend on a second sketch. While a tile is open,
 * rendering, input, hit tests and revision all forward to that tile's chart, and Step cycles which
 * tile is open. Scroll, focus and the stepped tile survive a rebuild with the same tile count and
 * reset when the overlay is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;
using Celeste.Mod.SpeebrunConsistencyTracker.Entities;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Celeste.Mod.SpeebrunConsistencyTracker.Metrics;
using Celeste.Mod.SpeebrunConsistencyTracker.Utility;
using Celeste.Mod.CelesteCharts;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

// One histogram per room plus a leading segment tile, on one shared scrollable sheet.
// A tile opens into its full histogram.
internal sealed class HistogramWallChart : SketchChart {
    const float Gutter = 14f;
    const int PerRow = 2;
    const int RowsInView = 2;
    /// <summary>
    /// Index 0 is always the segment and room i sits at tile i + 1, so _names and _sorted are one
    /// entry longer than the room lists.
    /// </summary>
    const int SegmentTile = 0;

    readonly string[] _names;
    readonly string _segmentTitle;
    readonly TimeTicks[][] _sorted;
    readonly Func<TimeTicks?> _target;
    readonly HistogramChart[] _full;
    int Tiles => _names.Length;
    /// <summary>
    /// A tile reached by Step overrides the one the focus transition opened, and -1 means none has
    /// been stepped to. For example, after clicking tile 3 and stepping +1, OpenItem is 4 while
    /// _focus.Item stays 3.
    /// </summary>
    int OpenItem => _stepped >= 0 ? _stepped : _focus.Item;
    ScrollView _view = new(CaptureIds.WallScroll);
    FocusTransition _focus = new();
    int _stepped = -1;

    readonly ButtonBar _backBar = new(CaptureIds.WallBack);
    readonly ButtonBar _foot = new(CaptureIds.WallFoot);
    readonly BarButton _back;
    readonly BarSwitch _scale;
    WallAxis _axis;
    Sketch _content, _over;
    GridPlan _plan;
    Area _window;
    float _left;
    int _hoveredTile = -1;
    /// <summary>
    /// Counts left clicks since the card was opened or stepped to, so the click that opened a card
    /// can never count toward the double-click that closes it.
    /// </summary>
    int _openClicks;

    public HistogramWallChart(List<string> roomNames,
        List<List<TimeTicks>> roomTimes, List<TimeTicks> segmentTimes,
        string segmentTitle, Func<TimeTicks?> target) : base(Dialog.Clean("SCT_CHART_WALL_TITLE")) {
        // The segment label leads so that names index exactly like _sorted.
        _names = [Dialog.Clean("SCT_CHART_SEGMENT"), .. roomNames];
        // Each column's sample sorted once here, so a redraw never sorts again.
        List<TimeTicks[]> sampled = [];
        // Prepend puts the segment's times first to match the names, and OrderBy keeps duplicate
        // times as separate entries.
        sampled.AddRange(roomTimes.Prepend(segmentTimes).Select(times => {
            List<TimeTicks> column = [];
            column.AddRange(times.OrderBy(t => t));
            return column.ToArray();
        }));
        _sorted = sampled.ToArray();
        _target = target;
        _segmentTitle = segmentTitle;
        // Entries stay null until Full creates that tile's chart on first open.
        _full = new HistogramChart[Tiles];
        _back = _backBar.Action(Dialog.Clean("SCT_CHART_WALL_BACK"));

        _foot.Caption(Dialog.Clean("SCT_CHART_SCALE"));
        _foot.Space(4f);
        _scale = _foot.Switch([Dialog.Clean("SCT_CHART_ABSOLUTE"), Dialog.Clean("SCT_CHART_RELATIVE"),
            Dialog.Clean("SCT_CHART_WALL_INDEPENDENT")]);
        // The switch starts on the saved scale, so the enum's order must match the three labels.
        _scale.Choice = (int)ChartOptions.WallScale;
    }

    // The help is whichever card the wall is on right now — the sheet's controls at the
    // wall, the open histogram's otherwise.
    internal override ChartHelp Help => _focus.ShowsContent
        ? Full(OpenItem).Help
        : new("SCT_HINT_SUB_WALL", "SCT_HINT_ABOUT_WALL", "SCT_HINT_MOUSE_WALL");

    // The one tile taking input and display. Usable only while opened.
    HistogramChart? Open => _focus.ShowsContent ? Full(OpenItem) : null;

    // Built on first open only, from the same columns.
    HistogramChart Full(int tile) => _full[tile]
        ??= new(tile == SegmentTile ? _segmentTitle : _names[tile], [.. _sorted[tile]],
                isSegment: tile == SegmentTile, target: tile == SegmentTile ? _target : null);

    protected override void Build(ChartStyle style) {
        // Both sketches are created once and reused; content is cleared on every build, and _over
        // on every DrawOver.
        _content ??= new(Sketch.Metrics);
        _over ??= new(Sketch.Metrics);
        _content.Clear();
        _backBar.PlaceIn(Sketch.Metrics, style, Panel, WidgetAnchor.BottomLeft, 6f, 6f);
        _foot.Place(Sketch.Metrics, style, Panel.X + Panel.Width / 2f, Panel.Bottom - 6f, 0.5f, 1f, Panel);
        // The rooms' scale; the segment tile keeps its own.
        _axis = WallAxis.Of(ChartOptions.WallScale, _sorted[1..], Durations.CelesteFrameTicks);
        float footSpace = Panel.Bottom - _foot.Bounds.Y + 6f;
        float bottom = Math.Max(20f, footSpace);
        // The window starts 68 below the panel top and ends above the foot bar, keeping at least
        // 20 at the bottom.
        _window = new(Panel.X + 20f, Panel.Y + 68f, Panel.Width - 40f, Panel.Height - 68f - bottom);
        float usable = _window.Width - _view.BarWidth - 8f;
        // Ceiling division: the segment plus 4 rooms gives 5 tiles and 3 rows.
        int rows = (Tiles + PerRow - 1) / PerRow;
        float tileWidth = MathF.Floor((usable - (PerRow - 1) * Gutter) / PerRow);
        // Tile height is sized so exactly two rows fill the window; any third row overflows and
        // scrolls.
        float tileHeight = MathF.Floor((_window.Height - (RowsInView - 1) * Gutter) / RowsInView);
        // For example, 3 rows of 100 with the 14 gutter need 328.
        float contentHeight = rows * tileHeight + (rows - 1) * Gutter;
        _plan = new(PerRow, rows, tileWidth, tileHeight, Gutter, contentHeight,
            Overflows: contentHeight > _window.Height);
        // Centres the grid inside the width left after the scroll bar's lane.
        _left = MathF.Round(_window.X + (usable - _plan.ContentWidth) / 2f);
        _view.Resize(_window, _plan.ContentHeight);
        for (int tile = 0; tile < Tiles; tile++)
            DrawTile(tile, style);
    }

    // Where a tile lands in the drawn space. Built from rounded parts, so the tiles leave it
    // evenly spaced and keep their backing's size whatever the window's width.
    Area TileArea(int tile) {
        // Offsets are in content space; the scroll shift is applied separately by TileOnScreen and
        // DrawLayers.
        var (dx, dy) = _plan.TileAt(tile);
        return new(_left + MathF.Round(dx), MathF.Round(dy), MathF.Round(_plan.TileWidth), MathF.Round(_plan.TileHeight));
    }

    // Where that tile actually is just now — its drawn place, shifted by the current scroll.
    Area TileOnScreen(int tile) => TileArea(tile).Offset(0f, _view.ScreenY(0f));

    void DrawTile(int tile, ChartStyle style) {
        var area = TileArea(tile);
        TimeTicks[] sorted = _sorted[tile];
        TextStyle small = SctChartStyle.Small(style);
        bool segment = tile == SegmentTile;
        var palette = ChartPalette.Current;
        _content.Fill(area, Rgba.White.Times(0.05f));
        _content.Text(_names[tile], area.X + 8f, area.Y + 4f,
            style.Label with { Colour = GameCanvas.ToRgba(segment ? palette.Segment : palette.Room) });
        _content.Text(HistogramChart.RunCount(sorted.Length, segment), area.Right - 8f, area.Y + 4f,
            small, alignX: 1f);
        float titleSkip = _content.LineHeight(style.Label) + 10f;
        float axisSkip = _content.LineHeight(small) + 6f;
        var plot = area.Inset(8f, titleSkip, 8f, axisSkip);
        // The same axis line each tile's own plot carries, so the wall reads as the same chart.
        _content.Fill(new(plot.X, plot.Bottom, plot.Width, 1f), style.Axis);
        // An empty column or a collapsed plot keeps only the backing, title, run count and axis
        // line.
        if (sorted.Length == 0 || plot.IsEmpty)
            return;

        // Rooms draw against the shared scale when there is one.
        if (!segment && _axis != null) {
            // Subtracting one turns the tile index into the room index the axis uses.
            DrawSharedTile(tile - 1, sorted, plot, small,
                GameCanvas.ToRgba(palette.RoomFill));
            return;
        }
        // The segment always reaches here, and rooms do when no shared axis exists, each binned by
        // itself.
        var (bins, counts) = HistogramChart.BinsOf(sorted);
        double[] heights = [.. counts.Counts.Select(c => (double)c)];
        Paint.SparkBars(_content, plot, Numbers.Integers, heights, min: 0,
            max: Math.Max(1, counts.Tallest),
            colour: GameCanvas.ToRgba(segment ? palette.SegmentFill : palette.RoomFill));
        // The x scale spans from the first bin's lower edge to the last bin's upper edge.
        Scale<long> x = new(Durations.Times, bins.All[0].Lower, bins.All[^1].Upper, plot.X, plot.Right);
        float median = MathF.Round(x.At(MetricHelper.ComputePercentile(sorted, 50).Ticks));
        // The median line is clamped so that one falling on the right edge still draws inside the
        // plot.
        _content.Fill(new(Math.Min(median, plot.Right - 1f), plot.Y, Width: 1f, plot.Height),
            Rgba.White.Times(0.8f));
        _content.Text(new TimeTicks(bins.All[0].Lower).ToString(), plot.X, plot.Bottom + 3f, small);
        _content.Text(new TimeTicks(bins.All[^1].Upper).ToString(), plot.Right,
            plot.Bottom + 3f, small, alignX: 1f);
    }

    // One room against the shared scale; runs past either end are shown as counts.
    void DrawSharedTile(int room, TimeTicks[] sorted, Area plot, TextStyle small, Rgba fill) {
        // A room the axis holds nothing for draws only its backing and axis line.
        if (!_axis.HasRoom(room))
            return;
        var (bins, low, high) = _axis.Bins(room, sorted);
        // The floor of one keeps an all-zero room from dividing by zero.
        int tallest = Math.Max(1, bins.Max(b => b.Item3));
        float AtValue(double value) {
            // Maps linearly from Min at plot.X to Max at plot.Right; with Min -10 and Max 30, a
            // value of 0 lands a quarter of the way across.
            float t = (float)((value - _axis.Min) / (_axis.Max - _axis.Min));
            return plot.X + t * plot.Width;
        }
        foreach (var (bottom, top, count) in bins) {
            float from = AtValue(bottom), to = AtValue(top);
            // Each bar loses 15% of its bin width on both sides, and at least one pixel, so that
            // neighbouring bins show a gap. A 40-pixel bin gives an inset of 6 and a bar of 28.
            float inset = Math.Max(1f, (to - from) * 0.15f);
            float width = Math.Max(1f, MathF.Round(to - from - 2f * inset));
            // Heights are relative to this room's tallest bin, not to the other rooms.
            float height = MathF.Round(plot.Height * count / tallest);
            _content.Fill(new(MathF.Round(from + inset), plot.Bottom - height, width, height), fill);
        }
        // The shared zero, where every room is measured from.
        float atZero = MathF.Round(AtValue(0));
        _content.Fill(new(Math.Min(atZero, plot.Right - 1f), plot.Y, Width: 1f, plot.Height),
            Rgba.White.Times(0.8f));
        // low and high are the runs the axis left outside its range on either side.
        if (low > 0)
            _content.Text($"< {low}", plot.X, plot.Y, small);
        if (high > 0)
            _content.Text($"{high} >", plot.Right, plot.Y, small, alignX: 1f);
        _content.Text(AxisLabel(_axis.Min), plot.X, plot.Bottom + 3f, small);
        _content.Text(AxisLabel(_axis.Max), plot.Right, plot.Bottom + 3f, small, alignX: 1f);
    }

    // The axis reads the scale it plots in — a percentage for relative, a delta otherwise.
    string AxisLabel(double value) => _axis.Scale == WallScale.Relative
        ? value.ToString("+0.#;-0.#;0") + "%"
        : Durations.Deltas.Format((long)Math.Round(value));

    protected override void DrawOwnControls() => GameCanvas.Draw(_foot.Sketch);

    // The tile under the pointer, if the pointer is over the window at all.
    int TileAt(float x, float y) {
        // Gives no hit outside the window or before any columns are laid out.
        if (!_window.Contains(x, y) || _plan.Columns <= 0)
            return -1;
        for (int tile = 0; tile < Tiles; tile++) {
            // The pointer's y is turned into content space, because tile areas are unscrolled.
            if (TileArea(tile).Contains(x, _view.ContentY(y)))
                return tile;
        }
        return -1;
    }

    // The whole wall, shifted by the scroll and clipped to the window.
    protected override void DrawLayers() => DrawLayer(_content, 0f, _view.ScreenY(0f), _window);

    protected override void DrawOver() {
        _over.Clear();
        Paint.Scrollbar(_over, _view, Style);
        if (_focus.IsActive) {
            // The dimming deepens with the transition's progress.
            _over.Fill(_focus.Frame, Rgba.Black.Times(0.6f * _focus.Amount));
            _over.Outline(_focus.Frame, Rgba.White.Times(0.8f), thickness: 1f);
        } else if (_hoveredTile >= 0) {
            // The window's bounds keep the outline off the scroll bar's lane.
            _over.Outline(TileOnScreen(_hoveredTile).Intersect(_window), Rgba.White.Times(0.8f), thickness: 1f);
        }
        GameCanvas.Draw(_over);
    }

    protected override bool UpdateOwnControls(Pointer pointer) {
        _focus.Update(pointer.Input.Seconds);
        _hoveredTile = -1;
        if (_focus.IsActive)
            return true;               // nothing behind the blend is live
        // The foot bar is updated before the scroll view, and the early return below keeps clicks
        // on it from reaching the view or the tiles.
        _foot.Update(pointer);
        if (_scale.Changed) {
            ChartOptions.WallScale = (WallScale)_scale.Choice;
            // Invalidate makes Build run again with the newly chosen axis.
            Invalidate();
        }
        if (_foot.Contains(pointer.X, pointer.Y))
            return true;
        _view.Update(pointer);
        if (!_view.DraggingContent && !_view.ThumbHot)   // a drag never opens a card
            _hoveredTile = TileAt(pointer.X, pointer.Y);
        // This runs on every wall frame, so the count starts from zero once a card opens.
        _openClicks = 0;
        if (_hoveredTile >= 0 && pointer.Clicked(PointerButton.Left)) {
            // Clearing any earlier step makes the clicked tile the one OpenItem reports.
            _stepped = -1;
            // The card grows from the tile's visible part, clipped to the window, out to the whole
            // panel.
            _focus.Open(_hoveredTile, TileOnScreen(_hoveredTile).Intersect(_window), Panel);
        }
        return true;
    }

    // The open card draws through the histogram's own rendering.
    public override void Render() {
        // Open is only set once the focus shows content; during the blend, the wall still renders
        // and DrawOver draws the blend over it.
        if (Open is { } full) {
            full.Render();
            return;
        }
        base.Render();
    }

    internal override bool UpdateControls(Pointer pointer) {
        if (Open is not { } full)
            return base.UpdateControls(pointer);
        // Ensures the back bar has been placed before it is updated or hit-tested.
        EnsureBuilt();
        _backBar.Update(pointer);
        if (pointer.Clicked(PointerButton.Left))
            _openClicks++;
        // The inner chart gets the first look; the other buttons must not leak when it takes it.
        bool zoomedNow = full.ZoomedNow;
        bool insideControls = full.UpdateControls(pointer) || _backBar.Contains(pointer.X, pointer.Y);
        // A double-click closes the card only after two clicks inside it, while not zoomed and
        // away from every control.
        bool backByDoubleClick = pointer.DoubleClicked(PointerButton.Left) && _openClicks >= 2
            && !zoomedNow && !insideControls;
        // The back button, a right press or a qualifying double-click all return to the wall and
        // drop the pins.
        if (_back.Clicked || pointer.Pressed(PointerButton.Right) || backByDoubleClick) {
            _focus.Close();
            DropPins();
            return true;
        }
        return insideControls;
    }

    internal override void DrawControls() {
        if (Open is { } full) {
            full.DrawControls();
            GameCanvas.Draw(_backBar.Sketch);
            return;
        }
        base.DrawControls();
    }

    // Carry the scroll offset and any open card across a rebuild — they live here, so a
    // rebuilt wall would otherwise reopen on its first card.
    internal override void TakeViewFrom(BaseChartOverlay previous) {
        base.TakeViewFrom(previous);
        // Only taken when the tile count matches, so the carried indices still point at the same
        // tiles.
        if (previous is HistogramWallChart old && old.Tiles == Tiles)
            (_view, _focus, _stepped) = (old._view, old._focus, old._stepped);
    }

    // The next session starts at the wall, not inside a card it never opened.
    internal override void OnLeft() {
        _view.JumpTo(0f);
        _focus = new();
        _stepped = -1;
        Pins.Clear();
    }

    // Cycling only works from inside a card — from the wall there's nothing to step through.
    internal override bool Step(int steps) {
        if (Open == null)
            return false;
        // Wraps in both directions: with 5 tiles, tile 0 stepped by -1 gives (-1 % 5 + 5) % 5 = 4.
        _stepped = ((OpenItem + steps) % Tiles + Tiles) % Tiles;
        _openClicks = 0;
        DropPins();
        return true;
    }

    internal override float ToolsLeft => Open?.ToolsLeft ?? base.ToolsLeft;
    public override HoverInfo? HitTest(Vector2 mouseHudPos) => Open?.HitTest(mouseHudPos);
    public override HoverInfo? Locate(string key) => Open?.Locate(key);
    public override void DrawHighlight(HoverInfo info) => Open?.DrawHighlight(info);
    /// <summary>
    /// Combining the open item with the open chart's revision makes stepping to another card change
    /// the value.
    /// </summary>
    internal override int Revision => Open is { } open ? HashCode.Combine(OpenItem, open.Revision) : base.Revision;
    internal override float FootLeft {
        get {
            if (Open == null)
                return base.FootLeft;
            EnsureBuilt();
            // With a card open, the footer begins 8 to the right of the back bar.
            return _backBar.Bounds.Right + 8f;
        }
    }
}
