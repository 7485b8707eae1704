/*
 * Draws a scatter of run times with one column per room that has times, plus a column for the
 * whole segment. The constructor keeps each shown room's times in run order, a sorted copy and the
 * attempt numbers. DrawData rebuilds flat arrays of dot positions and identities column by column,
 * rooms first and the segment last. HitTest and Locate search those arrays after EnsureBuilt. The
 * target line lives on its own layer and is dragged on the segment axis by UpdateMarks, which
 * saves the value through the setter only when a drag is released at a new value.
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

/// <summary>Scatterplot of run times: a column per room with data plus a column for the segment, an optional
/// quartile box per column, and a draggable reference line at the target.</summary>
internal sealed class ScatterChart : RoomColumnsChart {
	private const float DotSize = 4f;

	// _roomIndex[column] is the room's index whose dots fill it.
	private readonly List<int> _roomIndex;

	/// <summary>
	/// Per column: _times holds the room's times in run order, parallel by index to _attempts, and
	/// _sorted holds the same times ascending for percentiles.
	/// </summary>
	private readonly List<List<TimeTicks>> _times;
	private readonly List<List<TimeTicks>> _sorted;
	private readonly List<List<int>> _attempts;
	/// <summary>
	/// _segment and _segmentAttempts are parallel by index; _segmentSorted is the ascending copy.
	/// </summary>
	private readonly List<TimeTicks> _segment;
	private readonly List<TimeTicks> _segmentSorted;
	private readonly List<int> _segmentAttempts;
	/// <summary>
	/// The getter is read on every LiveKey access; the setter is called only when a drag is
	/// released at a value other than the stored target.
	/// </summary>
	private readonly Func<TimeTicks?> _targetSetting;
	private readonly Action<TimeTicks> _setTarget;

	/// <summary>
	/// _target caches the last value read from the setting; _targetShown is where the marker is
	/// drawn, and it differs from the target only while dragging; a value of zero or less draws no
	/// line.
	/// </summary>
	private TimeTicks? _target;
	private DragLine _targetDrag = new(CaptureIds.TargetDrag, false);
	private long _targetShown;
	private bool _targetHot;
	private readonly BarSwitch _spread;
	private Sketch _roomLayer;
	private Sketch _segmentLayer;
	private Sketch _targetLayer;

	private bool SpreadOn => _spread.Choice == 0;


	/// <summary>
	/// Flat per-dot buffers filled by DrawData. They only ever grow, so _count, not their length,
	/// gives the number of dots in use.
	/// </summary>
	private float[] _x = [];
	private float[] _y = [];
	private (bool IsSegment, int Attempt, int Room, TimeTicks Time)[] _dots = [];
	private int _count, _columns;
	/// <summary>
	/// _starts[c] is the index of column c's first dot and _starts[_columns] is one past the last;
	/// dots from _firstSegment on are segment dots.
	/// </summary>
	private int[] _starts = [];
	private int _firstSegment;
	/// <summary>
	/// Storing the method group once means HitTest passes the same delegate instead of creating one
	/// on every call.
	/// </summary>
	private readonly Func<int, bool> _shows;

	public ScatterChart(List<List<TimeTicks>> rooms, List<List<int>> roomAttempts, List<TimeTicks> segment,
		List<int> segmentAttempts, Func<TimeTicks?> target, Action<TimeTicks> setTarget)
		: base(Dialog.Clean("SCT_CHART_SCATTER_TITLE"), ChartOptions.ScatterRelative) {
		// Only rooms with times get a column. For example, if rooms 0 and 2 have times, _roomIndex
		// is [0, 2] and column 1 shows room 2.
		_roomIndex = RoomColumns.WithTimes(rooms);
		_times = [.. _roomIndex.Select(i => rooms[i])];
		// The unsorted lists keep run order, which fixes each dot's left-to-right place; the
		// sorted copies serve the percentile boxes.
		_sorted = [.. _times.Select(t => new List<TimeTicks>([.. t.OrderBy(v => v)]))];
		_attempts = [.. _roomIndex.Select(i => roomAttempts[i])];
		_segment = segment;
		_segmentSorted = [.. segment.OrderBy(v => v)];
		_segmentAttempts = segmentAttempts;
		_targetSetting = target;
		_setTarget = setTarget;
		Foot.Space(16f);
		Foot.Caption(Dialog.Clean("SCT_CHART_SPREAD"));
		Foot.Space(4f);
		_spread = Foot.Switch([Dialog.Clean("SCT_CHART_ON"), Dialog.Clean("SCT_CHART_OFF")], null);
		// Choice 0 is "on", the same test SpreadOn uses.
		_spread.Choice = ChartOptions.ScatterSpread ? 0 : 1;
		_shows = Shows;
	}

	protected override bool Zoomable => true;

	protected override int LiveKey {
		get {
			// The target is re-read on every access, so a changed stored target gives a different
			// key; -1 stands for no target.
			_target = _targetSetting();
			return _target is { } t ? t.Ticks.GetHashCode() : -1;
		}
	}

	public override bool SupportsDeleteRuns => true;

	/// <summary>
	/// The drag hint is offered only when there is a positive target, the same condition
	/// UpdateMarks needs before it allows a drag.
	/// </summary>
	internal override ChartHelp Help => new("SCT_HINT_SUB_SCATTER", "SCT_HINT_ABOUT_SCATTER",
		_target is { Ticks: > 0 } ? "SCT_HINT_MOUSE_SCATTER_TARGET" : "SCT_HINT_MOUSE_SCATTER");

	// ----- the chart's room content, handed to RoomColumnsChart for the bands, hides and placement -----

	protected override int Rooms => _times.Count;

	protected override string RoomName(int room) => RoomLabels.For(_roomIndex[room]);

	protected override List<TimeTicks> SortedRoomTimes(int room) => _sorted[room];

	protected override List<TimeTicks> SortedSegmentTimes => _segmentSorted;

	protected override long? AlsoOnSegmentAxis => _target is TimeTicks t ? t.Ticks : null;

	protected override float ColumnFill => 1f;

	protected override bool[] HiddenFlags(int count) => RoomColumns.HiddenFlags(_hiddenRooms, _roomIndex, count);

	/// <summary>
	/// The column index is mapped back through _roomIndex before toggling; a negative result is
	/// ignored.
	/// </summary>
	public override void ToggleColumn(int columnIndex) {
		int room = RoomColumns.RoomOf(_roomIndex, columnIndex);
		if (room >= 0) {
			base.ToggleColumn(room);
		}
	}

	protected override void OnModeChosen(bool relative) => ChartOptions.ScatterRelative = relative;

	/// <summary>
	/// Copies the target's drag state, shown value and hover from a previous scatter chart, so they
	/// carry over to the new one.
	/// </summary>
	internal override void TakeViewFrom(BaseChartOverlay previous) {
		base.TakeViewFrom(previous);
		if (previous is ScatterChart s) {
			(_targetDrag, _targetShown, _targetHot) = (s._targetDrag, s._targetShown, s._targetHot);
		}
	}

	// ----- the scatter: one Sketch per coordinate space, each scrolled by its own pan -----

	protected override void DrawData(ChartStyle style) {
		ChartPalette p = ChartPalette.Current;
		// The layers are created once and reused; the room and segment layers are cleared here,
		// and the target layer is cleared in DrawTarget.
		_roomLayer ??= new Sketch(Sketch.Metrics);
		_segmentLayer ??= new Sketch(Sketch.Metrics);
		_targetLayer ??= new Sketch(Sketch.Metrics);
		_roomLayer.Clear();
		_segmentLayer.Clear();
		// While not being dragged, the marker follows the stored target.
		if (!_targetDrag.Dragging) {
			// With no target this is 0, which DrawTarget takes as no line.
			_targetShown = _target?.Ticks ?? 0;
		}

		// A grid line at the start of every band; the room bands scroll, the last one does not.
		for (int v = 0; v <= Rooms; v++) {
			(v < Rooms ? Scrolled : Sketch).Fill(new Area(MathF.Round(Bands.BandStart(v)), Plot.Y, 1f, Plot.Height), style.Grid);
		}

		// The dots: build each drawn dot's position and identity column by column, rooms first and the segment
		// last, then stamp each onto its own layer.
		int total = _segment.Count;
		// The dots are counted first, skipping rooms that are not drawn, so the buffers can be
		// sized before filling.
		for (int i = 0; i < Rooms; i++) {
			if (RoomDrawn(i)) {
				total += _times[i].Count;
			}
		}
		// The buffers are replaced only when too small. For example, after 30 dots a draw of 20
		// reuses them, with _count set to 20.
		if (_dots.Length < total) {
			_x = new float[total];
			_y = new float[total];
			_dots = new (bool, int, int, TimeTicks)[total];
		}
		_count = total;
		// Rooms + 2 leaves room for every room column, the segment column and the closing end
		// index.
		if (_starts.Length < Rooms + 2) {
			_starts = new int[Rooms + 2];
		}
		_columns = 0;
		int n = 0;
		for (int i = 0; i < Rooms; i++) {
			if (!RoomDrawn(i)) {
				continue;
			}
			_starts[_columns++] = n;
			for (int j = 0; j < _times[i].Count; j++) {
				// Positions are kept in unshifted band space; ShownX and ShownY add the shift and
				// pan when they are read.
				_x[n] = Along(i, j, _times[i].Count);
				_y[n] = RoomAt(i, _times[i][j].Ticks);
				_dots[n++] = (false, _attempts[i][j], _roomIndex[i], _times[i][j]);
			}
		}
		// Dots before split are room dots and go to the room layer; the rest go to the segment
		// layer.
		int split = n;
		_firstSegment = split;
		_starts[_columns++] = n;
		for (int j = 0; j < _segment.Count; j++) {
			_x[n] = Along(SegmentColumn, j, _segment.Count);
			_y[n] = SegmentY.At(_segment[j].Ticks);
			// Segment dots carry room -1, which is the room value Locate uses for a segment key.
			_dots[n++] = (true, _segmentAttempts[j], -1, _segment[j]);
		}
		// The closing end index lets Nearest read starts[c + 1] for the last column.
		_starts[_columns] = n;

		Rgba room = GameCanvas.ToRgba(p.RoomFill), seg = GameCanvas.ToRgba(p.SegmentFill);
		if (SpreadOn) {
			DrawSpread(room, seg);
		}
		for (int i = 0; i < total; i++) {
			Paint.Point(i < split ? _roomLayer : _segmentLayer, _x[i], _y[i], i < split ? room : seg, DotSize);
		}
		DrawTarget();
	}

	private void DrawSpread(Rgba room, Rgba segment) {
		// The column index reaches Rooms, so the segment column is visited; a column with fewer
		// than two times gets no box.
		for (int c = 0; c <= Rooms; c++) {
			bool isSegment = c == SegmentColumn;
			if (!isSegment && !RoomDrawn(c)) {
				continue;
			}
			List<TimeTicks> sorted = isSegment ? _segmentSorted : _sorted[c];
			if (sorted.Count < 2) {
				continue;
			}
			// Maps a percentile of the column's sorted times to a rounded pixel row on that
			// column's own axis.
			float PercentileRow(int percentile) {
				long value = MetricHelper.ComputePercentile(sorted, percentile).Ticks;
				return MathF.Round(isSegment ? SegmentY.At(value) : RoomAt(c, value));
			}
			float p25 = PercentileRow(25), p50 = PercentileRow(50), p75 = PercentileRow(75);
			// The box is inset from each band edge by 7.5% of the band's width.
			float inset = Bands.WidthOf(c) * 0.3f / 4f;
			float x = MathF.Round(Bands.BandStart(c) + inset), width = MathF.Round(Bands.WidthOf(c) - 2f * inset);
			Sketch layer = isSegment ? _segmentLayer : _roomLayer;
			Rgba colour = isSegment ? segment : room;
			// The box spans the rows from the 75th to the 25th percentile, and a 2-pixel line
			// marks the median.
			layer.Fill(new Area(x, p75, width, p25 - p75), colour.Times(0.18f));
			layer.Fill(new Area(x, p50 - 1f, width, 2f), colour.Times(0.7f));
		}
	}

	/// <summary>The draggable reference line at the target, on its own layer so it can be redrawn alone while it is
	/// dragged. It runs from just inside the segment column to the plot's right edge.</summary>
	private void DrawTarget() {
		_targetLayer.Clear();
		if (_targetShown <= 0) {
			return;
		}
		Rgba target = GameCanvas.ToRgba(ChartPalette.Current.Target);
		// Starting 2 pixels right of the segment column's rounded edge keeps the line off the room
		// columns.
		float x = MathF.Round(SegmentArea.X) + 2f;
		Area area = new(x, Plot.Y, Plot.Right - x, Plot.Height);
		Paint.ReferenceY(_targetLayer, area, SegmentY, _targetShown,
			DialogText.Format("SCT_CHART_TARGET_FMT", new TimeTicks(_targetShown)),
			Style with { Reference = target, Dash = 0f, Label = Style.Label with { Colour = target } }, _targetHot);
	}

	/// <summary>Each coordinate space draws its own Sketch with its own horizontal shift and vertical pan, within
	/// its own area.</summary>
	protected override void DrawLayers() {
		// Only the room layer takes the horizontal shift; the segment and target layers stay put
		// and move only with the segment pan.
		DrawLayer(_roomLayer, -Shift, RoomPan, RoomArea);
		DrawLayer(_segmentLayer, 0, SegmentPan, SegmentArea);
		// The target layer spans the panel's width and reaches 30 above the plot.
		DrawLayer(_targetLayer, 0, SegmentPan, new Area(Panel.X, Plot.Y - 30f, Panel.Width, Plot.Height + 30f));
	}

	// ----- its marks -----

	/// <returns>Whether the pointer is on the reference line.</returns>
	protected override bool UpdateMarks(Pointer pointer) {
		// A spread toggle is saved and the chart invalidated so the boxes are added or dropped on
		// the next draw.
		if (_spread.Changed) {
			ChartOptions.ScatterSpread = SpreadOn;
			Invalidate();
		}
		if (_target is not { Ticks: > 0 } t) {
			return false;
		}
		// The previous shown value and hover state are kept so the target layer is redrawn only
		// when one of them changes.
		long shown = _targetShown;
		bool hot = _targetHot;
		// The drag handle sits at the marker's current pixel row inside the segment column.
		_targetDrag.Update(pointer, SegmentArea, MathF.Round(SegmentY.At(_targetShown)));
		if (_targetDrag.Dragging || _targetDrag.Released) {
			// The dragged value snaps to the nearest frame, no lower than 170000 ticks.
			_targetShown = Math.Max(Durations.CelesteFrameTicks, Durations.Times.NearestFrame(SegmentY.ValueAt(_targetDrag.DragPixel)));
		}
		// A cancelled drag puts the marker back on the stored target.
		if (_targetDrag.Cancelled) {
			_targetShown = t.Ticks;
		}
		_targetHot = _targetDrag.Hovered;
		if (_targetShown != shown || _targetHot != hot) {
			DrawTarget();
		}
		// Nothing is saved unless the released value differs from the stored target.
		if (_targetDrag.Released && _targetShown != t.Ticks) {
			_setTarget(new TimeTicks(_targetShown));
		}
		return _targetHot;
	}

	internal override CursorShape Cursor => _targetHot ? _targetDrag.Cursor : base.Cursor;

	// ----- the dots in the scene -----

	/// <summary>Spreads a column's dots evenly, in run order, across 70% of its band's width around the centre.</summary>
	private float Along(int column, int index, int count) {
		// With three dots in a 100-pixel band starting at 0, the centre is 50 and the dots land at
		// 15, 50 and 85; a single dot sits at the centre. Positions rise with the index, which
		// Nearest relies on.
		float centre = Bands.BandStart(column) + Bands.WidthOf(column) / 2f;
		return count <= 1 ? centre : centre + (index / (float)(count - 1) - 0.5f) * Bands.WidthOf(column) * 0.7f;
	}

	/// <summary>A dot's displayed place: a room dot moves with the room columns' shift, a segment dot does not; each
	/// moves with its own axis's pan.</summary>
	private float ShownX(int dot) => _dots[dot].IsSegment ? _x[dot] : _x[dot] - Shift;

	private float ShownY(int dot) => _y[dot] + (_dots[dot].IsSegment ? SegmentPan : RoomPan);

	private bool Shows(int dot) {
		float x = ShownX(dot), y = ShownY(dot);
		// A dot must be within the plot vertically; a room dot must also fall inside the room area
		// horizontally, since room columns scroll.
		return y >= Plot.Y && y <= Plot.Bottom && (_dots[dot].IsSegment || x >= RoomArea.X && x <= RoomArea.Right);
	}

	/// <summary>The nearest shown dot to the mouse, or none while panning.</summary>
	public override HoverInfo HitTest(Vector2 mouseHudPos) {
		// The dot arrays are read below, so the chart is built first.
		EnsureBuilt();
		if (Panning) {
			return null;
		}
		int match = Nearest(_x, _y, _starts, _columns, _firstSegment,
			new Vector2(-Shift, RoomPan), new Vector2(0f, SegmentPan), mouseHudPos, DotSize, _shows);
		return match < 0 ? null : InfoOf(match);
	}

	/// <summary>The index of the nearest shown dot within the radius of the mouse, or -1. Each column's dots ascend
	/// in x, so the search starts at the first that may be in reach; the room and segment offsets turn a group's
	/// positions into displayed ones. On a tie the lower index holds.</summary>
	internal static int Nearest(float[] x, float[] y, int[] starts, int columns, int firstSegment, Vector2 room,
		Vector2 segment, Vector2 mouse, float radius, Func<int, bool> shows) {
		// Starting at radius squared means only dots within the radius can match.
		float best = radius * radius;
		int match = -1;
		for (int c = 0; c < columns; c++) {
			int lo = starts[c], hi = starts[c + 1];
			if (lo == hi) {
				continue;
			}
			// _firstSegment equals the segment column's start, so a column's first index shows
			// which offset applies to it.
			Vector2 offset = lo >= firstSegment ? segment : room;
			// The x window is widened by one pixel each side; the binary search finds the first
			// dot with x at or above low, and the scan stops once x passes high.
			float low = mouse.X - offset.X - radius - 1f, high = mouse.X - offset.X + radius + 1f;
			int a = lo, b = hi;
			while (a < b) {
				int m = (a + b) >> 1;
				if (x[m] < low) {
					a = m + 1;
				} else {
					b = m;
				}
			}
			for (int i = a; i < hi && x[i] <= high; i++) {
				float dx = x[i] + offset.X - mouse.X, dy = y[i] + offset.Y - mouse.Y;
				float d = dx * dx + dy * dy;
				// An equal distance replaces nothing once a match exists, so the lower index wins;
				// a dot exactly at the radius is still accepted when there is no match yet.
				if (d > best || (d == best && match >= 0)) {
					continue;
				}
				// Visibility is checked only for dots that are close enough.
				if (!shows(i)) {
					continue;
				}
				best = d;
				match = i;
			}
		}
		return match;
	}

	/// <summary>The dot a pin key names: a segment key by its attempt, a room key by its attempt and room.</summary>
	public override HoverInfo Locate(string key) {
		EnsureBuilt();
		// A segment key is tried first; for it the room stays -1, matching the room stored on
		// segment dots.
		bool segment = PinKey.TryParseSegment(key, out int attempt);
		int room = -1;
		if (!segment && !PinKey.TryParseRoom(key, out attempt, out room)) {
			return null;
		}
		for (int i = 0; i < _count; i++) {
			if (_dots[i].IsSegment != segment || _dots[i].Attempt != attempt || _dots[i].Room != room) {
				continue;
			}
			// A dot that is not shown is not located.
			return Shows(i) ? InfoOf(i) : null;
		}
		return null;
	}

	private HoverInfo InfoOf(int i) {
		Vector2 anchor = new(ShownX(i), ShownY(i) - 2f - 8f - 6f);
		// When LastHover yields an existing hover, it is returned as is without rebuilding the
		// text.
		if (LastHover(i, anchor, out HoverInfo unchanged)) {
			return unchanged;
		}
		(bool segment, int attempt, int room, TimeTicks time) = _dots[i];
		// Attempts are stored from 0 and shown from 1.
		string text = DialogText.Format("SCT_CHART_RUN_TIME_FMT", attempt + 1, time);
		return KeepHover(new HoverInfo(text, anchor,
			segment ? PinKey.ForSegment(attempt) : PinKey.ForRoom(attempt, room), i));
	}

	public override void DrawHighlight(HoverInfo info) {
		int dot = info.Mark;
		// A mark outside the current dots draws nothing.
		if (dot < 0 || dot >= _count) {
			return;
		}
		// A light square centred on the dot.
		Hover.Clear();
		// The square's side is twice DotSize, centred on the dot's displayed place.
		Hover.Fill(new Area(MathF.Round(ShownX(dot) - DotSize), MathF.Round(ShownY(dot) - DotSize),
			2f * DotSize, 2f * DotSize), Rgba.White.Times(0.9f));
		GameCanvas.Draw(Hover);
	}
}
