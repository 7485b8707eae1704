/*
 * Plots every practice attempt as a running gain or loss against a chosen reference, built from
 * the session by TrajectoryModel, with the sum of best as one extra line. Measure rebuilds the
 * model and its TrajectoryScope, and Layout turns them into room bands, a vertical scale and one
 * polyline per line. Build draws the parts that only move with the layout. DrawHovered redraws
 * only what follows the cursor: lit lines, end labels, tooltips, and the comparison table or room
 * card. HitTest and HandleClick set the hovered line, focused room and pins that those drawings
 * read. Anything that moves geometry (zoom, hidden rooms, pins, reference) sets _layoutStale, and
 * the next Build lays out again.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.CelesteCharts;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;
using Celeste.Mod.SpeebrunConsistencyTracker.Entities;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Celeste.Mod.SpeebrunConsistencyTracker.Metrics;
using Celeste.Mod.SpeebrunConsistencyTracker.Utility;
using MG = Microsoft.Xna.Framework;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

/// <summary>
/// Trajectory: how the run drifts against a chosen reference – the mean, the best run, or the
/// hypothetical sum of best segments. It plots as cumulative deviation against whole-run elapsed
/// time, so "N seconds behind" reads straight off the vertical axis.
///
/// The reference is a free choice among three, not a fixed comparison. A pin is not a baseline
/// either: pinning sets the comparison, the reference is what every deviation is measured from.
/// </summary>
internal sealed partial class TrajectoryChart : SketchChart {
    /// <summary>How close to a line, in pixels, a point has to be to count as pointing at it.</summary>
    private const float Snap = 4f;

    /// <summary>
    /// Fixed at construction; sizes _hidden, bounds every room loop, and must match for
    /// TakeViewFrom to carry a view over.
    /// </summary>
    private readonly int _rooms;
    /// <summary>
    /// Read again by every Measure, so a reference change rebuilds from the same session.
    /// </summary>
    private readonly PracticeSession _session;
    /// <summary>
    /// Replaced wholesale by Measure; every line, reference time and attempt count comes from here.
    /// </summary>
    private TrajectoryModel _model;
    /// <summary>
    /// Recomputed against the hidden flags in Measure and Layout; supplies the best index, line
    /// coincidences, the last visible room and the deviation extents.
    /// </summary>
    private TrajectoryScope _scope;
    /// <summary>
    /// Its Choice is cast straight to TrajectoryBaseline, so the order of its options must follow
    /// that enum.
    /// </summary>
    private readonly BarSwitch _reference;
    /// <summary>
    /// Read from the options on every access, so a change made from the widget itself shows up
    /// here.
    /// </summary>
    private static bool WidgetOn => ChartOptions.TrajectoryWidget;
    private readonly BarSwitch _widgetSwitch;
    private readonly BarToggle _editToggle;
    /// <summary>
    /// Created on first placement and cleared on every later one, so only the current corner
    /// rectangle is drawn.
    /// </summary>
    private Sketch? _cornerBack;
    private Area _cornerArea;

    private const float CaptionGap = 4f;
    /// <summary>
    /// Null until the first Layout; Build and the hit tests rely on Layout having run first.
    /// </summary>
    private HideableBands _bands;
    /// <summary>
    /// Maps deviation ticks to screen y across _linesArea.
    /// </summary>
    private Scale<long> _y;
    /// <summary>
    /// Screen y of zero deviation, where every line starts and the reference itself lies.
    /// </summary>
    private float _baselineY;
    /// <summary>
    /// One flag per room; Layout replaces it from the base chart's hidden columns each time.
    /// </summary>
    private bool[] _hidden;
    /// <summary>
    /// Room names under the plot; shifted by the horizontal pan only.
    /// </summary>
    private Sketch _labelLayer;
    /// <summary>
    /// Name box, comparison table and room card, drawn in screen coordinates without pan.
    /// </summary>
    private Sketch _top;
    /// <summary>
    /// Tooltip boxes and point markers, shifted by both pans.
    /// </summary>
    private Sketch _tips;
    /// <summary>
    /// Per-room table cells, shifted by the horizontal pan only.
    /// </summary>
    private Sketch _cells;
    private Sketch _bright;
    private Sketch _dimmed;
    /// <summary>
    /// Hovered, pinned and highlighted lines, drawn over the background lines.
    /// </summary>
    private Sketch _lit;
    /// <summary>
    /// Side labels at the lines' ends, drawn without pan.
    /// </summary>
    private Sketch _ends;
    /// <summary>
    /// Incremented at the start of every Layout.
    /// </summary>
    private int _layoutVersion;
    private ChartStyle _brightStyle;
    private ChartStyle _dimmedStyle;
    /// <summary>
    /// The plot less the strip reserved for the comparison table; the y scale, hit tests and zoomed
    /// clipping all use it.
    /// </summary>
    private Area _linesArea;

    /// <summary>
    /// Returns the x the bottom bar starts at: the widget pair sits in the bottom-left corner and
    /// Edit lands right after it.
    /// </summary>
    protected override float PlaceCorner() {
        // The widget bar is placed first because the Edit bar is positioned from its right edge, 8
        // pixels on.
        _widgetBar.PlaceIn(Sketch.Metrics, Style, Panel, WidgetAnchor.BottomLeft, 6, 6);
        _editBar.Place(Sketch.Metrics, Style, _widgetBar.Bounds.Right + 8, Panel.Bottom - 6, 0f, 1f, Panel);

        // Created on first use and cleared each time, so moving the bars never leaves an old
        // backing behind.
        _cornerBack ??= new Sketch(Sketch.Metrics);
        _cornerBack.Clear();
        // A backing that covers both bars with a 6-pixel margin, running from the panel's left
        // edge to 6 past Edit.
        _cornerArea = new Area(Panel.X, _widgetBar.Bounds.Y - 6,
            _editBar.Bounds.Right + 6 - Panel.X, Panel.Bottom - _widgetBar.Bounds.Y + 6);
        _cornerBack.Fill(_cornerArea, Style.Panel);
        // The bottom bar's start, 8 pixels past Edit, so it never overlaps the corner controls.
        return _editBar.Bounds.Right + 8;
    }
    /// <summary>
    /// What the user asked for; Baseline is what the model actually used, and Measure's title
    /// distinguishes the two.
    /// </summary>
    private TrajectoryBaseline Wanted => (TrajectoryBaseline)_reference.Choice;
    private TrajectoryBaseline Baseline => _model.Baseline;

    /// <summary>Did a wheel or a pan land?</summary>
    private bool Zoomed => _zoom.Zoomed || _zoomX.Zoomed;

    /// <summary>
    /// True while either axis is being dragged; hit testing, strips and end labels stand down
    /// meanwhile.
    /// </summary>
    private bool Panning => _zoom.Panning || _zoomX.Panning;
    /// <summary>
    /// Half a pixel of slack, so a point exactly on the plot's border still counts as inside.
    /// </summary>
    private bool InPlotX(float x) => x >= Plot.X - 0.5f && x <= Plot.Right + 0.5f;

    /// <summary>
    /// Both special ids are built from the attempt count, so they have to be re-derived whenever
    /// that count changes.
    /// </summary>
    private LineId SobId => LineId.Sob(_model.Attempts.Count);
    private LineId BaselineId => LineId.Baseline(_model.Attempts.Count);
    /// <summary>
    /// Nothing to plot without rooms or without attempts; most drawing and input handling returns
    /// early on this.
    /// </summary>
    private bool Empty => _rooms == 0 || _model.Attempts.Count == 0;

    /// <summary>The bar the user reads first: what every number on the chart is measured from.</summary>
    private readonly ButtonBar _foot = new(CaptureIds.TrajectoryFoot);
    private readonly ButtonBar _widgetBar = new(CaptureIds.WidgetButton);
    private readonly ButtonBar _editBar = new(CaptureIds.WidgetEdit);

    /// <summary>
    /// Starts stale so the first Build lays out.
    /// </summary>
    private bool _layoutStale = true;
    /// <summary>
    /// One entry per attempt in attempt order, plus a last slot for the sum of best; PointsOf and
    /// LineAt depend on that order.
    /// </summary>
    private LinePoints[] _lines = Array.Empty<LinePoints>();

    /// <summary>
    /// _zoom sets the vertical deviation range and _zoomX the horizontal window onto the run; both
    /// update from the pointer over _linesArea.
    /// </summary>
    private AxisZoom _zoom = new(CaptureIds.TrajectoryZoom, true);
    private AxisZoom _zoomX = new(CaptureIds.TrajectoryZoom, false);

    private int _brightFor = -1;
    private int _dimmedFor = -1;

    /// <summary>The line under the cursor.</summary>
    private LineId _hovered = LineId.None;
    /// <summary>The room the cursor is over: the only one that keeps its numbers once there are too
    /// many rooms for any of them to be readable at once.</summary>
    private int _focusRoom = -1;

    /// <summary>What the table below the chart compares: the first line pinned and an optional
    /// second one.</summary>
    private LineId _mainPin = LineId.None;
    /// <summary>
    /// Only meaningful while _mainPin is set; every path that clears the main pin clears this too.
    /// </summary>
    private LineId _compPin = LineId.None;

    /// <summary>Best time reached so far, by room. Cached against the pinned line because the scan
    /// is linear in attempts times rooms and only the pin can change it.</summary>
    private LineId _bestSoFarFor = LineId.None;

    /// <summary>
    /// Its length is checked against _rooms as well, so an empty or stale array is never returned.
    /// </summary>
    private int[] _bestSoFar = Array.Empty<int>();

    /// <summary>
    /// Kept per hovered line so repeated hit tests over the same line return the same object.
    /// </summary>
    private HoverInfo _hoverInfo;
    private LineId _hoverInfoFor = LineId.None;

    public TrajectoryChart(PracticeSession session, int totalRooms) : base("") {
        _rooms          = totalRooms;
        _session        = session;
        // Every room starts visible; Layout replaces this from the base chart's flags.
        _hidden         = new bool[totalRooms];

        // The reference the deviations are measured against.
        _foot.Caption(Dialog.Clean("SCT_CHART_BASELINE"));
        // CaptionGap pixels between the caption and the options.
        _foot.Space(CaptionGap);
        _reference = _foot.Switch(
            [
                Dialog.Clean("SCT_CHART_AVERAGE"),
                Dialog.Clean("SCT_CHART_BEST_RUN"),
                Dialog.Clean("SCT_CHART_SOB"),
            ],
            [
                Dialog.Clean("SCT_CHART_REF_TIP_AVERAGE"),
                Dialog.Clean("SCT_CHART_REF_TIP_BEST_RUN"),
                Dialog.Clean("SCT_CHART_REF_TIP_SOB"),
            ]);
        // The reference chosen last time.
        _reference.Choice = (int)ChartOptions.TrajectoryBaseline;

        // The floating live HUD. The placement affordance is a separate toggle, enabled only while
        // the widget is on.
        _widgetBar.Caption(Dialog.Clean("SCT_CHART_WIDGET"));
        _widgetBar.Space(CaptionGap);
        // "On"/"Off": the meaning is the caption's, and the tip repeats it.
        _widgetSwitch = _widgetBar.Switch(
            [Dialog.Clean("SCT_CHART_ON"), Dialog.Clean("SCT_CHART_OFF")],
            [Dialog.Clean("SCT_CHART_WIDGET_TIP"), null]);
        // Option 0 is On and 1 is Off, matching the labels just given.
        _widgetSwitch.Choice = WidgetOn ? 0 : 1;
        // This toggle's enabled state is refreshed from WidgetOn on every UpdateOwnControls.
        _editToggle = _editBar.Toggle(Dialog.Clean("SCT_CHART_WIDGET_PLACE"),
            Dialog.Clean("SCT_CHART_WIDGET_PLACE_TIP"));

        // Runs after the reference choice is set, since Measure builds for Wanted, and after
        // _hidden exists, since the scope recompute reads it.
        Measure();
        // A view cannot be made narrower than one room.
        _zoomX.MinSpan = 1.0 / Math.Max(1, totalRooms);
    }

    /// <summary>
    /// Null when empty, so no run count appears in the title.
    /// </summary>
    protected override string TitleNote
        => Empty ? null : DialogText.Count(_model.Attempts.Count, "SCT_CHART_ONE_RUN", "SCT_CHART_RUNS_FMT");

    private void Measure() {
        // Built for the requested reference; the model may settle on another, reported as
        // Baseline.
        _model = TrajectoryModel.Build(_session, _rooms, Wanted);

        // The title says which benchmark every number on the chart is measured from, named for the
        // baseline actually in force, not the one asked for.
        title = Baseline switch
        {
            TrajectoryBaseline.BestRun => Dialog.Clean("SCT_CHART_TRAJECTORY_TITLE_BEST"),
            TrajectoryBaseline.SumOfBest => Dialog.Clean("SCT_CHART_TRAJECTORY_TITLE_SOB"),
            _ => Wanted == TrajectoryBaseline.BestRun
                ? Dialog.Clean("SCT_CHART_TRAJECTORY_TITLE") + " (" + Dialog.Clean("SCT_CHART_TRAJECTORY_NO_BEST_RUN") + ")"
                : Dialog.Clean("SCT_CHART_TRAJECTORY_TITLE"),
        };

        // A fresh scope over the new model, restricted by the rooms currently hidden.
        _scope = new TrajectoryScope(_model);
        _scope.Recompute(_hidden);

        // The widest deviations either way and the longest elapsed time, measured on an unscoped
        // recompute so a carried-over scope does not leak in.
        var all = new TrajectoryScope(_model);
        // A fresh all-visible flag array, so margins fit the whole run whatever is hidden.
        all.Recompute(new bool[_hidden.Length]);
        // Elapsed is the reference total plus the largest deviation behind it: a 60 s reference
        // with a worst finish 5 s behind sizes the label for 65 s.
        _widest = (all.MaxUpwardDeviation, all.MaxDownwardDeviation,
            all.RoomReferenceSum + all.MaxDownwardDeviation);
        // The model changed, so the next Build must lay out again.
        _layoutStale = true;
    }

    protected override (float Left, float Right) SideMargins(ChartStyle style) {
        // Both ends for the widest pair of deviations.
        (float left, float right) = base.SideMargins(style);
        // Ten percent headroom each way: widest deviations of 2.0 s up and 3.0 s down size the
        // axis for 2.2 s and 3.3 s.
        long from = _widest.Up + _widest.Up / 10;
        long to   = _widest.Down + _widest.Down / 10;
        // The left margin must fit the widest tick label on a twelve-tick axis over that range,
        // plus the label gap and 6 pixels.
        float below   = Paint.YLabelWidth(Sketch, Durations.Deltas.Ticks(-from, to, 12), style)
                      + style.LabelGap + 6f;
        // The right margin must fit an end label showing the longest elapsed time, 16 pixels out
        // from the plot.
        float elapsed = 16f + Paint.SideLabelWidth(
            Sketch, new TimeTicks(_widest.Elapsed).ToString(), 3, style);
        // Never narrower than the base chart's own margins.
        return (Math.Max(left, below), Math.Max(right, elapsed));
    }

    /// <summary>
    /// Named from the reference the model used, not the one requested.
    /// </summary>
    private string BaselineName => Baseline switch
    {
        TrajectoryBaseline.BestRun => Dialog.Clean("SCT_CHART_BEST"),
        TrajectoryBaseline.SumOfBest => Dialog.Clean("SCT_CHART_SOB"),
        _ => Dialog.Clean("SCT_CHART_AVG"),
    };

    public override void ToggleColumn(int columnIndex) {
        // Hiding or showing a room changes the bands, so the layout is redone on the next Build.
        base.ToggleColumn(columnIndex);
        _layoutStale = true;
    }

    /// <summary>Carries the user's zoom and pins across a refresh, translated to where they now live.
    /// Without this, a refresh while zoomed snaps the view back to the whole run, and a pin could
    /// point at an attempt that no longer exists.</summary>
    internal override void TakeViewFrom(BaseChartOverlay previous) {
        base.TakeViewFrom(previous);
        // Only a trajectory chart over the same number of rooms can hand its view over; otherwise
        // the view starts fresh.
        if (previous is not TrajectoryChart old || old._rooms != _rooms) return;

        // A view range is in room coordinates, so the user's view carries over untouched.
        _zoom = old._zoom;
        _zoomX = old._zoomX;

        // Pins are remapped, since the sum-of-best and baseline ids depend on the new attempt
        // count.
        _mainPin = Here(old._mainPin);
        // The comparison pin is kept only while a main pin survives, so a comparison never exists
        // on its own.
        _compPin = _mainPin.IsNone ? LineId.None : Here(old._compPin);
        _layoutStale = true;

        // The attempt a line referred to may not exist any more.
        LineId Here(LineId id)
        {
            // Special ids are rebuilt for the new count; an attempt id survives only if its index
            // still exists.
            if (id.IsNone) return id;
            if (id.IsSob) return SobId;
            if (id.IsBaseline) return BaselineId;
            return id.Value < _model.Attempts.Count ? id : LineId.None;
        }
    }

    public override void ClearHiddenColumns() {
        // Everything becomes visible again, so the bands change and the layout must be redone.
        base.ClearHiddenColumns();
        _layoutStale = true;
    }

    /// <summary>The full width of a room's segment, whether or not the room is filtered out.</summary>
    private float RightEdge(int room) => _bands.BandStart(room) + _bands.WidthOf(room);

    private float PointY(AttemptLine line, int room) {
        // The line's cumulative deviation at this room, mapped to screen y.
        float y = _y.At(line.CumulativeDeviations[room]);
        // Unzoomed, a point is clamped to one plot height either side of the baseline.
        return Zoomed ? y : Math.Clamp(y, _baselineY - Plot.Height, _baselineY + Plot.Height);
    }

    /// <summary>Rows in the comparison table the plot is shortened for.</summary>
    private int TableRows
        => (_compPin.IsNone || _compPin == _mainPin) && _mainPin.IsSob ? 3 : 6;

    /// <summary>
    /// Twelve pixels of padding, the same as the table's boxes use in DrawComparisonTable.
    /// </summary>
    private float TableHeight(float lineHeight) => lineHeight * TableRows + 12;

    private void Layout() {
        // Cleared first, so anything Layout triggers does not lay out again.
        _layoutStale = false;
        _layoutVersion++;
        // Hidden rooms come from the base chart's column toggles.
        _hidden = HiddenFlags(_rooms);
        _scope.Recompute(_hidden);

        // The horizontal view is a window onto the run, stretched across the plot.
        float scale = (float)(Plot.Width / (_zoomX.To - _zoomX.From));
        float origin = Plot.X - (float)_zoomX.From * scale;
        // Hidden rooms keep a band (see RightEdge), so positions of the visible rooms do not shift
        // when one is hidden.
        _bands = new HideableBands(_rooms, origin, scale, _hidden, 6f, 1f, false, 0f);

        // With a pin the table needs a strip below the lines.
        _linesArea = Plot;
        // Room for the table is reserved only with a pin and bands at least 80 pixels wide;
        // narrower bands use the room card, which draws inside the plot.
        if (!_mainPin.IsNone && _bands.Width >= 80f)
            _linesArea.Height -= TableHeight(Sketch.LineHeight(Style.Label)) + 4f;

        // The y axis grows down, so positive deviations map below the baseline.
        (long from, long to) = _zoom.Range(Durations.Deltas, _scope.MaxDownwardDeviation,
            -_scope.MaxUpwardDeviation);
        // The range is mapped top to bottom over _linesArea, so a run behind (positive) plots
        // below the zero line and a run ahead plots above it.
        _y = new Scale<long>(Durations.Deltas, to, from, _linesArea.Y, _linesArea.Bottom);
        _baselineY = _y.At(0);

        // One slot per attempt plus the final sum-of-best slot.
        _lines = new LinePoints[_model.Attempts.Count + 1];
        for (int i = 0; i < _model.Attempts.Count; i++) _lines[i] = Place(_model.Attempts[i]);
        _lines[^1] = Place(_model.SobLine);
    }

    /// <summary>
    /// One vertex per visible room, at that room's right edge, starting from the baseline at the
    /// first room's left edge.
    /// </summary>
    private LinePoints Place(AttemptLine line) {
        // Cut at the last room in view, not the room reached: at a tight horizontal zoom computing
        // the whole run gains nothing visible.
        int upTo = Math.Min(line.RoomsCompleted - 1, _scope.LastVisibleRoom);
        // Starts at one for the starting vertex on the baseline.
        int n = 1;
        // Hidden rooms get no vertex, so the line runs straight across them.
        for (int r = 0; r <= upTo; r++) if (!_hidden[r]) n++;
        var xs = new float[n];
        var ys = new float[n];
        xs[0] = _bands.BandStart(0);
        ys[0] = _baselineY;
        int k = 1;
        for (int r = 0; r <= upTo; r++) {
            if (_hidden[r]) continue;
            xs[k] = RightEdge(r);
            ys[k] = PointY(line, r);
            k++;
        }
        return new LinePoints(xs, ys);
    }

    protected override void Build(ChartStyle style) {
        // Lays out when anything marked the layout stale, or when no layout exists yet.
        if (_layoutStale || _bands == null) Layout();
        _top     ??= new Sketch(Sketch.Metrics);
        _tips    ??= new Sketch(Sketch.Metrics);
        _cells   ??= new Sketch(Sketch.Metrics);
        _lit     ??= new Sketch(Sketch.Metrics);
        _ends    ??= new Sketch(Sketch.Metrics);
        _labelLayer ??= new Sketch(Sketch.Metrics);
        // Room labels depend on the layout, so they are redrawn on every Build.
        _labelLayer.Clear();

        // With nothing to plot only the axis lines are drawn; DrawHovered just clears its
        // sketches.
        if (Empty) {
            DrawAxisLines(false);
            DrawHovered();
            return;
        }

        Paint.YAxis(Sketch, _linesArea, _y.Ticks(12), style);
        DrawAxisLines(false);
        Paint.BandLabels(_labelLayer, _bands, RoomNames(), Plot.Bottom, style, LabelFit.Thin);
        DrawLegend(style);
        // The reference bar is centred on the panel's bottom edge.
        _foot.Place(Sketch.Metrics, style, Panel.X + Panel.Width / 2, Panel.Bottom - 6, 0.5f, 1f, Panel);
        // Set before DrawHovered, which chooses between the table and the room card from it; the
        // same 80-pixel threshold as Layout's table strip.
        _crowded = _bands.Width < 80f;
        DrawHovered();
    }

    /// <summary>Below this there is no room for a box of cells per room, so the room card stands
    /// in.</summary>
    private bool _crowded;

    /// <summary>The widest deviations either way and the longest elapsed time, computed once per
    /// model for the side margins.</summary>
    private (long Up, long Down, long Elapsed) _widest;

    /// <summary>
    /// Redoes everything that moves with the cursor and nothing that does not: the highlighted
    /// lines, the end labels, the tooltips and the tables. The axes stay where they are.
    /// </summary>
    private void DrawHovered() {
        // Every cursor-dependent sketch starts empty, so a moved cursor leaves nothing behind.
        _lit!.Clear();
        _ends!.Clear();
        _tips!.Clear();
        _cells!.Clear();
        _top!.Clear();
        if (Empty) return;

        ChartStyle style = Style;
        TextStyle small = SctChartStyle.Small(style);

        // The background lines are prepared for the current dim state before the lit lines go over
        // them.
        LinesBehind(AnyDimmed);
        DrawLitLines();

        DrawEndLabels(style, style.Label);

        // The main pin always shows its tooltips, whatever is hovered.
        if (!_mainPin.IsNone) DrawLineTooltips(_mainPin, style, small);

        // The card and the table are alternatives: a crowded chart cannot show one cell per room.
        if (_crowded) DrawRoomCard(style);
        else DrawComparisonTable(style);

        // The hovered line rides on top of the pins, so the one being pointed at is never covered.
        if (!_hovered.IsNone && _hovered != _mainPin)
            DrawLineTooltips(_hovered, style, small);
    }

    /// <summary>
    /// One label per room, hidden or not, so indices match the bands.
    /// </summary>
    private string[] RoomNames() {
        var names = new string[_rooms];
        for (int r = 0; r < _rooms; r++) names[r] = RoomLabels.For(r);
        return names;
    }

    private bool IsHovered(LineId id) => !_hovered.IsNone && _hovered == id;
    private bool IsPinned(LineId id) => id == _mainPin || id == _compPin;

    /// <summary>
    /// A line is dimmed when some line is hovered or pinned and it is neither that line nor one of
    /// the pins.
    /// </summary>
    private bool IsDimmed(LineId id) {
        // Nothing is dimmed while nothing is hovered or pinned.
        bool pinned = !_mainPin.IsNone;
        if (_hovered.IsNone && !pinned) return false;
        if (IsHovered(id)) return false;
        if (pinned) {
            // Both pins stay lit.
            if (id == _mainPin || id == _compPin) return false;
            // With no second pin the sum of best is the comparison, so it stays lit.
            if (_compPin.IsNone && id.IsSob) return false;
        }
        return true;
    }

    private Rgba LineColor(LineId id) {
        var palette = ChartPalette.Current;
        // The reference line is always gray.
        if (id.IsBaseline) return Gray;

        // When all three highlighted lines coincide the sum of best takes the latest attempt's
        // colour; when it equals the best run it takes the best colour.
        if (id.IsSob)
            return GameCanvas.ToRgba(_scope.Coincidence == LineCoincidence.AllThree
                ? palette.Last
                : _scope.SobIsBest ? palette.Best : palette.Sob);

        // Anything other than an attempt falls back to white.
        if (!id.IsAttempt) return Rgba.White;
        // The latest attempt is checked before the best, so a latest attempt that is also the best
        // is coloured as latest.
        if (id.Value == _model.Attempts.Count - 1) return GameCanvas.ToRgba(palette.Last);

        return id.Value == _scope.BestIdx
            ? GameCanvas.ToRgba(palette.Best)
            : Rgba.White;
    }

    /// <summary>
    /// Only attempt and sum-of-best ids index the lines; the baseline has no polyline of its own.
    /// </summary>
    private LinePoints PointsOf(LineId id) => id.IsSob ? _lines[^1] : _lines[id.Value];

    /// <summary>The plot fades as soon as a line is hovered or pinned.</summary>
    private bool AnyDimmed => !_hovered.IsNone || !_mainPin.IsNone;

    /// <summary>Draws one highlighted line standing for one or two ids: emphasised when either is
    /// hovered or pinned, dimmed only when both are.</summary>
    private void DrawSpecial(LineId drawn, LineId a, LineId b) {
        // A line standing for two ids is emphasised if either is active.
        bool emphasise = IsHovered(a) || IsHovered(b) || IsPinned(a) || IsPinned(b);
        bool dim = IsDimmed(a) && IsDimmed(b);
        Rgba colour = LineColor(drawn);
        // Dimmed lines keep 35% of their colour; emphasised ones are 3 pixels wide instead of 2.
        Paint.Line(_lit!, PointsOf(drawn), dim ? colour.Times(0.35f) : colour, emphasise ? 3 : 2);
    }

    /// <summary>
    /// The hovered or pinned attempt lines first, then the sum of best, the best run and the latest
    /// attempt, so those are never the lines that get covered.
    /// </summary>
    private void DrawLitLines() {
        int n = _model.Attempts.Count;

        // The best run and the latest attempt are skipped here because the coincidence switch
        // below draws them on top.
        for (int i = 0; i < n; i++) {
            if (i == _scope.BestIdx || i == n - 1) continue;
            LineId id = LineId.Attempt(i);
            if (IsHovered(id) || IsPinned(id)) Paint.Line(_lit!, _lines[i], Rgba.White, 2.5f);
        }

        // The three lines that always get their own colour.
        LineId sob = SobId, best = LineId.Attempt(_scope.BestIdx), last = LineId.Attempt(n - 1);

        // Lines that coincide are drawn once, standing for both ids.
        switch (_scope.Coincidence) {
            // All three coincide: one line in the latest attempt's colour, lit if the sum of best
            // or the latest is active.
            case LineCoincidence.AllThree:
                DrawSpecial(last, sob, last);
                break;
            // The sum of best equals the best run, so one line stands for both.
            case LineCoincidence.SobIsBest:
                DrawSpecial(sob, sob, best);
                DrawSpecial(last, last, last);
                break;
            // The latest attempt is the best run, so the last line stands for both.
            case LineCoincidence.LastIsBest:
                DrawSpecial(sob, sob, sob);
                DrawSpecial(last, last, last);
                break;
            default:
                DrawSpecial(sob, sob, sob);
                DrawSpecial(best, best, best);
                DrawSpecial(last, last, last);
                break;
        }
    }

    private void DrawEndLabels(ChartStyle style, TextStyle small) {
        // Labels are read at the last room in view, not at the end of the run.
        int visible = _scope.LastVisibleRoom;
        // A tight horizontal zoom can leave the right edge outside the plot entirely.
        if (visible < 0 || !InPlotX(RightEdge(visible))) return;
        LineId sob = SobId, best = LineId.Attempt(_scope.BestIdx), last = LineId.Attempt(_model.Attempts.Count - 1);

        var labels = new List<SideLabel>();
        var ends = new HashSet<long>();
        // The hovered line and the main pin show their times in tooltips, so their labels are hidden.
        bool TooltipShows(LineId id) => _hovered == id || _mainPin == id;
        void End(long deviation, LineId id, bool hidden) {
            // The deviation is recorded before the view check, so a line ending on zero suppresses
            // the reference label even when off screen.
            ends.Add(deviation);
            float y = _y.At(deviation);
            if (y < _linesArea.Y || y > _linesArea.Bottom) return; // zoomed out of view
            labels.Add(new SideLabel(y, new TimeTicks(_scope.RoomReferenceSum + deviation).ToString(),
                LineColor(id), hidden));
        }

        LineCoincidence coincide = _scope.Coincidence;
        // The best run gets its own label only when it coincides with nothing; otherwise another
        // label already stands for it.
        if (coincide == LineCoincidence.Neither && _scope.AnyCompleted)
            End(TrajectoryModel.DevAtRoom(_model.Attempts[_scope.BestIdx], visible), best, TooltipShows(best));

        if (_scope.SobReachesEnd)
            End(TrajectoryModel.DevAtRoom(_model.SobLine, visible), sob,
                TooltipShows(sob) || (coincide == LineCoincidence.AllThree && TooltipShows(last)));
        // Under full coincidence the sum-of-best label already covers the latest attempt.
        if (_scope.LastReachesEnd && coincide != LineCoincidence.AllThree)
            End(TrajectoryModel.DevAtRoom(_model.Attempts[^1], visible), last, TooltipShows(last));
        // The baseline's own finish, unless another line already ends on it.
        if (_scope.AnyCompleted && !ends.Contains(0))
            End(0, BaselineId, TooltipShows(BaselineId));

        // Keeps the labels off each other where several lines finish at nearly the same number.
        float height = _ends!.LineHeight(small);
        // Labels are spaced at least a line height plus 4 pixels apart, within the lines area.
        var lines = LabelColumn.Place(labels, height + 4, _linesArea.Y, _linesArea.Bottom, height / 2);
        // The label column starts 10 pixels right of the plot.
        Paint.SideLabels(_ends!, lines, Plot.Right + 10, style with { Label = small });
        // If there are labels at all, say what they are.
        if (lines.Length > 0)
            _ends!.Text(Dialog.Clean("SCT_CHART_SEGMENT_TIME"), Panel.Right - 6, Plot.Y - height / 2 - 4,
                small with { Colour = Rgba.LightGray, }, 1f, 1f);
    }

    /// <summary>
    /// The key for the three highlighted lines; lines that coincide share one entry.
    /// </summary>
    private void DrawLegend(ChartStyle style) {
        // The same palette entries LineColor uses, so legend and lines agree.
        ChartPalette palette = ChartPalette.Current;
        Rgba yellow = GameCanvas.ToRgba(palette.Sob), green = GameCanvas.ToRgba(palette.Best), red = GameCanvas.ToRgba(palette.Last);
        (string[] labs, Rgba[] cols) = _scope.Coincidence switch
        {
            LineCoincidence.AllThree =>
                (new[] { Dialog.Clean("SCT_CHART_LEGEND_ALL_THREE") }, new[] { red }),
            LineCoincidence.SobIsBest =>
                (new[] { Dialog.Clean("SCT_CHART_LEGEND_SOB_BEST"), Dialog.Clean("SCT_CHART_LEGEND_LAST") }, new[] { green, red }),
            LineCoincidence.LastIsBest =>
                (new[] { Dialog.Clean("SCT_CHART_SOB"), Dialog.Clean("SCT_CHART_LEGEND_BEST_LAST") }, new[] { yellow, red }),
            _ => (new[] { Dialog.Clean("SCT_CHART_SOB"), Dialog.Clean("SCT_CHART_LEGEND_BEST"), Dialog.Clean("SCT_CHART_LEGEND_LAST") },
            new[] { yellow, green, red }),
        };
        // Right-aligned on the plot's corner.
        Paint.Legend(Sketch, Plot.Right - Paint.LegendWidth(Sketch, labs, style), Plot.Bottom + 55,
            labs, cols, style);
    }

    private void DrawLineTooltips(LineId id, ChartStyle style, TextStyle small) {
        // The same limit Place draws to.
        if (_scope.LastVisibleRoom < 0) return;
        // The reference has no line object; null stands for it below.
        AttemptLine line = id.IsSob ? _model.SobLine : id.IsBaseline ? null : _model.Attempts[id.Value];
        // The reference counts as reaching every room; any line is cut at the last room in view.
        int reached = Math.Min(line?.RoomsCompleted ?? _rooms, _scope.LastVisibleRoom + 1);
        var name = id.IsBaseline ? BaselineName : id.IsSob ? Dialog.Clean("SCT_CHART_SOB") : $"#{line.ChronologicalIndex}";

        // The line's name goes on the middle visible room's box.
        int visibleCount = 0, focus = -1;
        // Counts visible rooms reached, then picks the middle one: 5 visible rooms name the third,
        // 4 name the second.
        for (int r = 0; r < reached; r++) if (!_hidden[r]) visibleCount++;
        for (int r = 0, seen = 0; r < reached && focus < 0; r++)
            if (!_hidden[r] && seen++ == (visibleCount - 1) / 2) focus = r;

        Rgba c = LineColor(id);
        // The box text takes the line's own colour.
        ChartStyle tipStyle = style with { Tooltip = small with { Colour = c }, TooltipAlign = 0f };

        // Elapsed keeps adding hidden rooms, since the update comes before the skip, so shown
        // totals stay whole-run times.
        long elapsed = 0;
        float prevY = _baselineY;
        for (int r = 0; r < reached; r++) {
            // The reference uses the model's per-room reference times; a room past the attempt's
            // recorded times counts as zero.
            long room = line == null ? _model.RoomReference[r] : (r < line.RoomTimes.Length ? line.RoomTimes[r] : 0);
            elapsed += room;
            if (_hidden[r]) continue;

            float prev = prevY;
            // prevY advances even for rooms that end up off view, so the steepness test compares
            // true neighbours.
            prevY = line == null ? _baselineY : PointY(line, r);

            string text = (r == focus ? name + "\n" : "")
                        + new TimeTicks(elapsed) + "\n"
                        + new TimeTicks(room);
            (float w, float h) = Paint.TooltipSize(_tips!, text, tipStyle);

            float x = RightEdge(r);
            float y = line == null ? _baselineY : PointY(line, r);
            if (y < _linesArea.Y || y > _linesArea.Bottom || !InPlotX(x)) continue; // off the zoomed view
            // In a crowded chart only the focused room gets a box; the rest get a 4-pixel dot.
            if (_crowded && r != _focusRoom) {
                // No room for a box: just mark the point.
                _tips!.Fill(new Area(x - 3 + 1, y - 3 + 1, 4, 4), c);
                continue;
            }

            // Above the point when there is room for it, below otherwise.
            bool above = y - h - 4 - 6 >= _linesArea.Y;

            // The next visible room reached, for the direction the line leaves in.
            int later = r + 1;
            while (later < reached && _hidden[later]) later++;
            bool noLaterPoint = later >= reached;
            float nextY = noLaterPoint || line == null ? y : PointY(line, later);

            // The box is pushed to the side the line is not coming from or going to.
            bool arrivesSteeply = y - prev > h / 2 && nextY >= y - 1;
            bool leavesSteeply = nextY - y < -h / 2 && y - prev <= 1;
            int side = arrivesSteeply ? (above ? 1 : -1) : leavesSteeply ? (above ? -1 : 1) : 0;
            // The last point has no outgoing segment, so a rightward push becomes centred.
            if (noLaterPoint && side > 0) side = 0;
            float bx = side > 0 ? x + 2 : side < 0 ? x - w - 2 : x - w / 2;

            var tip = new Area(bx, above ? y - h - 4 - 6 : y + 4 + 6, w, h);
            Paint.TooltipBox(_tips!, text, tip, tipStyle, false);
            // A short stem from the box to the point, and the point itself.
            float from = above ? tip.Bottom : y + 3, to = above ? y - 3 : tip.Y;
            // A 2-pixel stem on a whole pixel column joins the box to the point.
            _tips!.Fill(new Area(MathF.Round(x) - 1, from, 2, to - from), c);
            // A 6-pixel marker centred on the point.
            _tips!.Fill(new Area(x - 3, y - 3, 6, 6), c);
        }
    }

    /// <summary>
    /// The best time reached so far by any attempt other than the main pin, by room.
    /// </summary>
    private int[] BestSoFarForMainPin() {
        // Recomputed only when the pin changes or the cached array no longer matches the room
        // count.
        if (_bestSoFarFor == _mainPin && _bestSoFar.Length == _rooms) return _bestSoFar;
        _bestSoFarFor = _mainPin;
        // Minus one when the main pin is not an attempt, so no attempt is left out of the scan.
        _bestSoFar = _model.BestAmongOthers(_mainPin.IsAttempt ? _mainPin.Value : -1);
        return _bestSoFar;
    }

    /// <summary>
    /// A deviation, always signed: the colour carries the direction for a skim read, the sign for
    /// everyone else.
    /// </summary>
    internal static string FormatDev(long ticks) => ticks == 0 ? "±0"
        : (ticks > 0 ? "+" : "-") + new TimeTicks(Math.Abs(ticks));

    private static Rgba Ahead => GameCanvas.ToRgba(ChartPalette.Current.Ahead);
    private static Rgba Behind => GameCanvas.ToRgba(ChartPalette.Current.Behind);

    /// <summary>Full colour where the room agrees with the cumulative direction, pale where it goes
    /// the other way.</summary>
    private static Rgba DeviationColor(long cumulative, long room) => cumulative > 0
        ? room > 0 ? Behind : GameCanvas.ToRgba(ChartPalette.Current.BehindPale)
        : room > 0 ? GameCanvas.ToRgba(ChartPalette.Current.AheadPale) : Ahead;

    /// <summary>
    /// The two lines a comparison reads: null for the reference, with flags saying what each one
    /// is.
    /// </summary>
    private readonly record struct Pair(AttemptLine Main, bool MainIsSob, AttemptLine Comp, bool HasComp,
        bool CompIsAvg, bool CompIsSob)
    {
        /// <summary>A comparison column is shown unless the sum of best is pinned on its own.</summary>
        public bool ShowComp => HasComp || !MainIsSob;
    }

    private Pair Pinned()
    {
        // Pinning the same line twice counts as no comparison.
        bool compPin = !_compPin.IsNone && _compPin != _mainPin;
        bool avg = compPin && _compPin.IsBaseline;
        // With no comparison pin the sum of best is the default comparison.
        bool sob = !compPin || _compPin.IsSob;
        // The comparison line is null when it is the reference.
        return new Pair(LineOf(_mainPin), _mainPin.IsSob, avg ? null : sob ? _model.SobLine : LineOf(_compPin),
            compPin, avg, sob);
    }

    /// <summary>
    /// Null stands for the reference line.
    /// </summary>
    private AttemptLine LineOf(LineId id) => id.IsBaseline ? null : id.IsSob ? _model.SobLine : _model.Attempts[id.Value];

    /// <summary>
    /// The reference is named after the baseline in force, the sum of best by its label, attempts
    /// by their run number.
    /// </summary>
    private string NameOf(AttemptLine line, bool isSob)
        => line is null ? BaselineName
        : isSob ? Dialog.Clean("SCT_CHART_SOB")
        : DialogText.Format("SCT_CHART_RUN_FMT", line.ChronologicalIndex);

    /// <summary>
    /// The pinned comparison: a box of row names on the left and, under every visible room, a box
    /// of that room's numbers.
    /// </summary>
    private void DrawComparisonTable(ChartStyle style) {
        // The table exists only with a main pin.
        if (_mainPin.IsNone) return;
        int[] bestSoFar = BestSoFarForMainPin();

        var pair = Pinned();
        var pinned = pair.Main;
        bool pinIsSob = pair.MainIsSob;
        var pin2 = pair.Comp;
        bool pin2IsAvg = pair.CompIsAvg;
        bool pin2IsSob = pair.CompIsSob;
        bool showComp = pair.ShowComp;

        // The reference main pin covers every room.
        int upTo = pinned?.RoomsCompleted ?? _rooms;
        string key = NameOf(pinned, pinIsSob);
        // Against the reference, the heading names the baseline actually in force.
        string head = pin2IsAvg
            ? Dialog.Clean(Baseline switch { TrajectoryBaseline.BestRun => "SCT_CHART_VS_BEST_RUN", TrajectoryBaseline.SumOfBest => "SCT_CHART_VS_SOB", _ => "SCT_CHART_VS_AVG" })
            : pin2IsSob ? Dialog.Clean("SCT_CHART_VS_SOB") : DialogText.Format("SCT_CHART_VS_RUN_FMT", pin2.ChronologicalIndex);
        string cumul = Dialog.Clean("SCT_CHART_CUMUL");
        string roomHead = Dialog.Clean("SCT_CHART_ROOM");

        // One colour per row name.
        List<(string Text, Rgba Colour)> texts =
        [
            (key, LineColor(_mainPin)),
            (Dialog.Clean("SCT_CHART_VS_BEST_SPLIT"), Rgba.LightGray),
            (cumul, Gray),
        ];
        if (showComp)
            texts.AddRange([
                (head, Rgba.LightGray),
                (cumul, Gray),
                (roomHead, Gray),
            ]);

        // Cells stop at the main line's last room or the last room in view, whichever is first.
        int last = Math.Min(upTo, _scope.LastVisibleRoom + 1);

        var cellColours = new List<(int Room, (string Text, Rgba Colour)[] Cells)>();
        float widest = 0;
        TextStyle label = style.Label;
        for (int r = 0; r < last; r++) {
            // Hidden rooms and rooms whose centre is outside the plot get no cell.
            if (_hidden[r] || !InPlotX(_bands.Centre(r))) continue;

            // Everything measured at room r, built once so this table and the room card cannot
            // disagree about what the numbers mean.
            var v = TrajectoryComparison.At(_model, pinned, pin2, bestSoFar, r);
            // The first cell compares against the best split so far; "n/a" when there is none.
            var row = new List<(string Text, Rgba Colour)> { v.HasBest
                ? (FormatDev(v.VsBest), v.VsBest <= 0 ? Ahead : Behind)
                : ("n/a", Gray) };

            if (showComp)
            {
                // A blank cell beside the comparison's name.
                row.Add(("", Gray));
                // An unknown room delta counts as zero for the cumulative cell's colour.
                row.Add(v.CompReaches ? (FormatDev(v.CumulDelta), DeviationColor(v.CumulDelta, v.RoomKnown ? v.RoomDelta : 0)) : ("n/a", Gray));
                row.Add(v.RoomKnown ? (FormatDev(v.RoomDelta), v.RoomDelta <= 0 ? Ahead : Behind) : ("n/a", Gray));
            }

            // The widest cell across all rooms sets one width for every room's box.
            foreach ((string text, _) in row)
                widest = Math.Max(widest, _top!.Width(text, label));
            cellColours.Add((r, row.ToArray()));
        }

        float rowHeight = _top!.LineHeight(label);
        float bottom = Plot.Bottom - 1;
        float nameWidth = 0;
        foreach ((string text, _) in texts)
            nameWidth = Math.Max(nameWidth, _top.Width(text, label));
        // The name box's top, so its bottom sits one pixel above the plot's.
        float top = bottom - rowHeight * texts.Count - 12;
        // The name box shrinks, down to 80%, to fit the margin left of the plot.
        float scale = Math.Clamp((Plot.X - Panel.X - 2 - 8) / Math.Max(1f, nameWidth), 0.8f, 1f);
        TextStyle scaled = label with { Scale = label.Scale * scale };
        nameWidth *= scale;
        var box = new Area(Panel.X + 2, top, nameWidth + 8, rowHeight * texts.Count + 12);
        // Opaque, so lines passing under the names do not show through.
        _top.Fill(box, Rgba.Black);
        for (int i = 0; i < texts.Count; i++) {
            _top.Text(texts[i].Text, box.X + 4, box.Y + 6 + i * rowHeight + rowHeight / 2,
                scaled with { Colour = texts[i].Colour }, 0f, 0.5f);
        }

        // The room cells are centred under their room, bottom-aligned with the name box.
        foreach ((int r, var row) in cellColours) {
            // Centred on the room, with 6 pixels of padding each side.
            float cx = _bands.Centre(r) - widest / 2 - 6;
            // Unzoomed, a cell never starts left of the name box; zoomed, the cells follow the pan
            // instead.
            if (!Zoomed) cx = Math.Max(cx, box.Right + 2);
            // Bottom-aligned with the name box.
            var area = new Area(cx, box.Bottom - rowHeight * row.Length - 12, widest + 12, rowHeight * row.Length + 12);
            _cells!.Fill(area, style.TooltipBack);
            for (int i = 0; i < row.Length; i++) _cells!.Text(row[i].Text, area.X + 6, area.Y + 6 + i * rowHeight,
                label with { Colour = row[i].Colour }, 0f, 0f);
        }
    }

    /// <summary>
    /// The focused room's numbers laid out as labelled rows, for a plot too crowded for a box of
    /// cells per room.
    /// </summary>
    private void DrawRoomCard(ChartStyle style) {
        int r = _focusRoom;
        // Needs a main pin and a focused room that is real, visible and within view.
        if (_mainPin.IsNone || r < 0 || r >= _rooms || _hidden[r] || r > _scope.LastVisibleRoom) return;

        var pair = Pinned();
        var pinned = pair.Main;
        bool pinIsSob = pair.MainIsSob;
        var pin2 = pair.Comp;
        bool hasComp = pair.HasComp;
        bool pin2IsSob = pair.CompIsSob;
        // No card for a room the main line never reached.
        if (pinned is not null && r >= pinned.RoomsCompleted) return;

        // The same comparison values the table uses.
        var v = TrajectoryComparison.At(_model, pinned, pin2, BestSoFarForMainPin(), r);
        Rgba colour = Rgba.White;
        // A header row naming the room and the two time columns, then the main line's room and
        // running times.
        var rows = new List<(string Key, Rgba KeyColour, string Rel, Rgba RelColour, string Elapsed, Rgba ElapsedColour)>
        {
            (
                RoomLabels.For(r), colour,
                Dialog.Clean("SCT_CHART_ROOM"), Gray,
                Dialog.Clean("SCT_CHART_CUMUL"), Gray
            ),
            (
                NameOf(pinned, pinIsSob), LineColor(_mainPin),
                new TimeTicks(v.MainRoom).ToString(), colour,
                new TimeTicks(v.MainRunning).ToString(), colour
            ),
        };

        pair = Pinned();
        // Comparison rows only when a comparison is shown and it reaches this room.
        if (pair.ShowComp && v.CompReaches) {
            rows.Add((
                NameOf(pin2, pin2IsSob), hasComp ? LineColor(_compPin) : LineColor(SobId),
                new TimeTicks(v.CompRoom).ToString(), colour,
                new TimeTicks(v.CompRunning).ToString(), colour
            ));
            rows.Add((
                Dialog.Clean("SCT_CHART_DIFFERENCE"), Rgba.LightGray, FormatDev(v.RoomDelta),
                v.RoomDelta <= 0 ? Ahead : Behind, FormatDev(v.CumulDelta),
                DeviationColor(v.CumulDelta, v.RoomDelta)
            ));
        }
        // The best-split row has no room-time cell.
        if (v.HasBest)
            rows.Add((
                Dialog.Clean("SCT_CHART_VS_BEST_SPLIT"), Rgba.LightGray, "",
                Gray, FormatDev(v.VsBest), v.VsBest <= 0 ? Ahead : Behind
            ));

        TextStyle label = style.Label;
        // Each column is as wide as its widest entry.
        float line = _top!.LineHeight(label), kW = 0, relW = 0, endW = 0;
        foreach ((var lk, _, var lr, _, var le, _) in rows) {
            kW   = Math.Max(kW,   _top.Width(lk, label));
            relW = Math.Max(relW, _top.Width(lr, label));
            endW = Math.Max(endW, _top.Width(le, label));
        }

        const float gap = 18;
        const float padding = 6;
        // Three columns, two 18-pixel gaps and 6 pixels of padding each side.
        float w = kW + relW + endW + gap * 2 + padding * 2;
        float h = line * rows.Count + 12;
        // Centred on the room and kept inside the plot; the Max keeps the clamp valid when the
        // card is wider than the plot.
        float x = Math.Clamp(MathF.Round(_bands.Centre(r) - w / 2), Plot.X + 2, Math.Max(Plot.X + 2, Plot.Right - w - 2));
        // At the bottom of the plot, unless the line runs there; then at the top.
        float lineY = pinned == null ? _baselineY : PointY(pinned, r);
        float bottom = Plot.Bottom - 1 - h;
        // The card moves to the top when the pinned line's point is lower than three lines above
        // the card's bottom position.
        var box = new Area(x, lineY > bottom - 3 * line ? Plot.Y + 1 : bottom, w, h);

        _top.Fill(box, style.TooltipBack);
        _top.Outline(box, style.Axis, 1f);

        // Labels on the left, room times right-aligned after them, elapsed times at the card's
        // right edge.
        float deltaX = box.X + padding + kW + gap + relW;
        float elapsedX = box.Right - padding;
        for (int i = 0; i < rows.Count; i++) {
            float cy = box.Y + 6 + i * line;
            var (lk, lkc, lr, lrc, le, lec) = rows[i];
            _top.Text(lk, box.X + padding, cy, label with { Colour = lkc, }, 0f, 0f);
            _top.Text(lr, deltaX, cy, label with { Colour = lrc, }, 1f, 0f);
            _top.Text(le, elapsedX, cy, label with { Colour = lec, }, 1f, 0f);
        }
    }

    protected override void DrawLayers() {
        // The end labels stay readable while the work area behind them is dimmed.
        DrawLayer(_ends!, 0, 0, Screen);

        // Under zoom the lines are clipped to their own area and shifted by the pan.
        Area clip = Zoomed ? _linesArea
            : new Area(Plot.X + 1, Panel.Y, Panel.Right - Plot.X - 1, Panel.Height);
        // Lines follow both pans.
        if (!Empty) DrawLayer(LinesBehind(AnyDimmed), _zoomX.PanPixels, _zoom.PanPixels, clip);
        DrawLayer(_lit!, _zoomX.PanPixels, _zoom.PanPixels, clip);
        // Room labels follow only the horizontal pan, clipped to the strip below the plot.
        DrawLayer(_labelLayer!, _zoomX.PanPixels, 0, new Area(
            Plot.X - 2, Plot.Bottom, Plot.Width + 4, Panel.Bottom - Plot.Bottom));
        // Forty pixels of slack each side, so boxes near the plot's edge are not cut.
        DrawLayer(_tips!, _zoomX.PanPixels, _zoom.PanPixels, new Area(
            _linesArea.X - 40, _linesArea.Y, _linesArea.Width + 80, _linesArea.Height));
        // Cells follow only the horizontal pan, clipped to the table strip.
        DrawLayer(_cells!, _zoomX.PanPixels, 0, new Area(
            Plot.X - 40, _linesArea.Bottom, Plot.Width + 80, Plot.Bottom - _linesArea.Bottom));
        // Name box and room card go on top, unpanned.
        DrawLayer(_top!, 0, 0, Screen);
    }

    protected override void DrawOver() {
        // Strips are skipped while panning because they would not follow the drag.
        if (!Panning && !Empty)
            DrawStrips(_bands, 0, Plot.X - 0.5f, Plot.Right + 0.5f);
    }

    protected override bool UpdateOwnControls(Pointer pointer) {
        // While the widget is being edited and not held, its controls take the game's own pointer.
        Pointer p = TrajectoryWidget.Editing && !TrajectoryWidget.Taken
            ? GameInput.Current() : pointer;
        _widgetBar.Update(p);
        _editBar.Update(p);
        // Clicks on the corner bars belong to the chart, not to the plot.
        bool ownClicks = _widgetBar.Contains(p.X, p.Y) || _editBar.Contains(p.X, p.Y);

        // A right click drops the pins.
        if (pointer.Pressed(PointerButton.Right)) DropPins();

        // The widget's switch follows the setting when the setting changes elsewhere; the
        // placement toggle is disabled with the widget.
        if (_widgetSwitch.Changed) TrajectoryWidget.Switch(_widgetSwitch.Choice == 0);
        else if ((_widgetSwitch.Choice == 0) != WidgetOn) _widgetSwitch.Choice = WidgetOn ? 0 : 1;
        // The placement toggle works only while the widget is on, and follows placement changes
        // made elsewhere.
        _editToggle.Enabled = WidgetOn;
        if (_editToggle.Clicked) TrajectoryWidget.Placing = _editToggle.On;
        else if (_editToggle.On != TrajectoryWidget.Placing) _editToggle.On = TrajectoryWidget.Placing;

        // Without data the reference bar and the zoom are left alone.
        if (Empty) return ownClicks;

        _foot.Update(pointer);
        if (_reference.Changed) {
            var want = Wanted;
            // The choice is saved so the next chart opens on the same reference.
            ChartOptions.TrajectoryBaseline = want;
            // A new reference moves every deviation, so the vertical range starts over.
            _zoom.Reset();
            Measure();
            Invalidate();
        }
        // Control clicks are consumed unless a pan is in progress, which keeps ownership of the
        // pointer.
        if ((ownClicks || _foot.Contains(pointer.X, pointer.Y)) && !Panning) return true;

        _zoom.Update(pointer, _linesArea);
        _zoomX.Update(pointer, _linesArea);
        if (_zoom.Changed || _zoomX.Changed) {
            _layoutStale = true;
            // A zoom or pan moves every point, so the layout is redone.
            Invalidate();
        }
        // Returning true while panning keeps the drag from reaching anything else.
        return Panning;
    }

    protected override void DrawOwnControls() {
        // The corner controls are drawn unfaded, with their backing faded by the widget.
        float fade = GameCanvas.Fade;
        GameCanvas.Fade = 1f;
        // The backing fades out as the widget fades in, while the bars stay visible.
        if (_cornerBack != null) GameCanvas.Draw(_cornerBack, 0, 0, _cornerArea, 1f - TrajectoryWidget.ChartFade);
        GameCanvas.Draw(_widgetBar.Sketch);
        GameCanvas.Draw(_editBar.Sketch);
        GameCanvas.Fade = fade;
        // The reference bar appears only with data, drawn under the restored fade.
        if (!Empty) GameCanvas.Draw(_foot.Sketch);
    }

    protected override bool IsZoomed => Zoomed;
    protected override void ResetZoom() {
        // Both axes reset and the layout is redone.
        _zoom.Reset();
        _zoomX.Reset();
        _layoutStale = true;
        Invalidate();
    }

    /// <summary>
    /// While panning the cursor comes from the vertical zoom.
    /// </summary>
    internal override CursorShape Cursor => Panning ? _zoom.Cursor : base.Cursor;

    internal override ChartHelp Help => new(
        "SCT_HINT_SUB_TRAJECTORY", "SCT_HINT_ABOUT_TRAJECTORY", "SCT_HINT_MOUSE_TRAJECTORY");

    // ------- hit testing -------

    public override int? ColumnHitTest(MG.Vector2 mousePos) {
        // The bands must exist before they can be hit.
        EnsureBuilt();
        if (Panning || Empty) { NoStrip(); return null; }
        return StripAt(_bands, mousePos, 0, Plot.X - 0.5f, Plot.Right + 0.5f);
    }

    /// <summary>The nearest line to the cursor, measured in pixels.</summary>
    public override HoverInfo HitTest(MG.Vector2 mouseHudPos) {
        EnsureBuilt();

        // Nothing is hovered while empty, panning or outside the lines area.
        LineId now = Empty || Panning || !_linesArea.Contains(mouseHudPos.X, mouseHudPos.Y) ? LineId.None : LineAt(mouseHudPos.X, mouseHudPos.Y);
        bool changed = now != _hovered;
        _hovered = now;

        // The focused room is the band under the cursor's x.
        int focus = Empty || Panning || !_linesArea.Contains(mouseHudPos.X, mouseHudPos.Y) ? -1 : _bands.IndexAt(mouseHudPos.X);
        if (focus != _focusRoom) {
            _focusRoom = focus;
            // Only the room card follows the focused room.
            changed |= _crowded && (!_mainPin.IsNone || !_hovered.IsNone);
        }

        // Cursor movement that changes nothing redraws nothing.
        if (changed) DrawHovered();
        if (now.IsNone) return null;
        // The same object is returned while the same line stays hovered.
        if (_hoverInfo == null || _hoverInfoFor != now)
        {
            _hoverInfo = new HoverInfo("", MG.Vector2.Zero, now.ToKey(), -1);
            _hoverInfoFor = now;
        }
        return _hoverInfo;
    }

    private LineId LineAt(float x, float y) {
        // Seeded with the baseline so hovering it works like any other line.
        float best = Math.Abs(y - _baselineY);
        LineId target = BaselineId;
        int room = _bands.IndexAt(x);
        // Lines are compared only over a visible room; over a hidden one only the reference can
        // win.
        if (room >= 0 && !_hidden[room]) {
            int i = Polyline.NearestLine(_lines, x, y, float.PositiveInfinity);
            if (i >= 0 && Math.Abs(_lines[i].YAt(x) - y) <= best) {
                best = Math.Abs(_lines[i].YAt(x) - y);
                // The last slot is the sum of best.
                target = i == _lines.Length - 1 ? SobId : LineId.Attempt(i);
            }
        }
        // Nothing within Snap pixels means no hovered line.
        return best <= Snap ? target : LineId.None;
    }

    public override bool HasPins => !_mainPin.IsNone;

    public override bool HandleClick(HoverInfo hover) {
        // The key is decoded against the current attempt count, like SobId and BaselineId.
        LineId id = LineId.FromKey(hover.Key, _model.Attempts.Count);
        if (id.IsNone) return false;

        // The first click pins the main line; a further click on another line sets (or clears)
        // the comparison, and clicking the main line again drops both.
        if (_mainPin.IsNone) { _mainPin = id; _compPin = LineId.None; }
        else if (id == _mainPin) { _mainPin = LineId.None; _compPin = LineId.None; }
        else _compPin = id == _compPin ? LineId.None : id;

        // Pins change the table strip and the dimming, so both layout and drawing are redone.
        _layoutStale = true;
        Invalidate();
        return true;
    }

    /// <summary>
    /// Leaving the chart clears the base chart's pins and this chart's own, and ends the widget's
    /// placing, which only this chart's Edit toggle can end otherwise.
    /// </summary>
    internal override void OnLeft() { Pins.Clear(); ClearPins(); TrajectoryWidget.Placing = false; }

    public override void ClearPins() {
        // The hover is cleared too, so nothing stays lit.
        _mainPin = _compPin = _hovered = LineId.None;
        _layoutStale = true;
        Invalidate();
    }

    private static readonly Rgba Gray = GameCanvas.ToRgba(MG.Color.Gray);
    /// <summary>
    /// The whole canvas, for layers drawn unpanned in screen coordinates.
    /// </summary>
    private static readonly Area Screen = new Area(0f, 0f, 1920f, 1080f);
}
