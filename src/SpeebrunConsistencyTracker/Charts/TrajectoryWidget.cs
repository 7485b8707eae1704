/*
 * The live trajectory while playing: the current session's runs against the trajectory chart's
 * reference, in a small resizable box on the HUD, the latest attempt in its own colour as it goes.
 * ChartSurface calls Render once a frame, after the charts; over the open charts it shows only while
 * it is being placed. The chart's Edit toggle sets Placing; while the widget is edited it takes the
 * game's pointer through its LiveWidget, the charts fade back so it can be seen, and a placement
 * that lands is saved in the settings.
 */
using System;
using Celeste.Mod.CelesteCharts;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Celeste.Mod.SpeebrunConsistencyTracker.Metrics;
using Celeste.Mod.SpeebrunConsistencyTracker.SessionManagement;
using MG = Microsoft.Xna.Framework;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

/// <summary>The trajectory widget: drawn while the setting is on, placed from the trajectory chart.</summary>
internal static class TrajectoryWidget
{
    /// <summary>Where a widget never placed rests: the bottom-right corner, 400 by 225.</summary>
    private static readonly LiveWidget _widget = new(CaptureIds.TrajectoryWidget, new WidgetPlacement(WidgetAnchor.BottomRight, 20f, 20f, 400f, 225f))
    {
        Resizable = true,
    };
    /// <summary>The stored placement last read or written, so a change in the settings is read again.</summary>
    private static string _placement;
    private static Sketch _sketch;
    /// <summary>Fed once a render with the frame's input, so a press is seen however many updates ran
    /// since the last render.</summary>
    private static readonly Pointer _pointer = new();

    /// <summary>The model is built again only for another session, revision or reference.</summary>
    private static PracticeSession _session;
    private static int _revision;
    private static TrajectoryBaseline _wanted;
    private static TrajectoryModel _model;
    private static TrajectoryScope _scope;

    /// <summary>The chart's Edit toggle is on.</summary>
    public static bool Placing { get; set; }

    /// <summary>The widget is on and being placed.</summary>
    public static bool Editing => Placing && ChartOptions.TrajectoryWidget;

    /// <summary>The widget holds the pointer: a move or a resize is under way.</summary>
    public static bool Taken => Editing && _widget.Dragging;

    /// <summary>The charts' opacity: a quarter while the widget is edited, so the game and the widget
    /// show through.</summary>
    public static float ChartFade => Editing ? 0.25f : 1f;

    /// <summary>Turns the widget on or off; there is nothing left to place once it is off.</summary>
    public static void Switch(bool on)
    {
        ChartOptions.TrajectoryWidget = on;
        if (!on)
            Placing = false;
    }

    public static void Render()
    {
        // Over the open charts it would hide them, so it shows there only while being placed.
        if (!ChartOptions.TrajectoryWidget || (GraphManager.IsOpen && !Editing))
            return;
        PracticeSession session = SessionManager.CurrentSession;

        string stored = ChartOptions.TrajectoryWidgetPlacement;
        if (stored != _placement)
        {
            _placement = stored;
            WidgetPlacement placement = _widget.Placement;
            // A missing or bad text leaves the widget where it is.
            if (WidgetPlacement.TryParse(stored, ref placement))
                _widget.Placement = placement;
        }

        _widget.IdleOpacity = SpeebrunConsistencyTrackerModule.Settings.TrajectoryWidgetOpacity / 100f;
        if (Editing)
        {
            _pointer.Update(GameInput.Current().Input);
            _widget.Update(_pointer, session.Revision);
            if (_widget.Placed)
                ChartOptions.TrajectoryWidgetPlacement = _placement = _widget.Placement.ToText();
            // The charts ask for no cursor while the widget has the mouse, so it asks for its own.
            ChartCursor.Request(_widget.Hovered || _widget.Dragging ? _widget.Cursor : CursorShape.Arrow, SctChartStyle.Current);
        }

        if (session != _session || session.Revision != _revision || ChartOptions.TrajectoryBaseline != _wanted)
        {
            _session = session;
            _revision = session.Revision;
            _wanted = ChartOptions.TrajectoryBaseline;
            _model = TrajectoryModel.Build(session, session.RoomCount, _wanted);
            _scope = new TrajectoryScope(_model);
            _scope.Recompute(new bool[session.RoomCount]);
        }

        Area bounds = _widget.Bounds;
        _sketch ??= new Sketch(GameCanvas.FontMetrics());
        _sketch.Clear();
        Draw(_sketch, bounds, session.AttemptCount);
        // Edited, it shows as the LiveWidget fades it: full while pointed at or dragged.
        GameCanvas.Draw(_sketch, 0f, 0f, bounds, Editing ? _widget.Opacity : _widget.IdleOpacity);
    }

    /// <summary>Every run as a line from zero across equal room widths, the best run, the sum of best
    /// and the current attempt over the rest; the current attempt's gain or loss at its last room
    /// in the top-left corner.</summary>
    private static void Draw(Sketch sketch, Area bounds, int attempts)
    {
        ChartStyle style = SctChartStyle.Current;
        ChartPalette palette = ChartPalette.Current;
        sketch.Fill(bounds, style.Panel);
        sketch.Outline(bounds, Editing ? Rgba.White : style.Axis, 1f);

        Area plot = bounds.Inset(8f);
        int rooms = _model.RoomReference.Length;
        // Ahead plots up and behind down, as on the chart.
        var y = new Scale<long>(Durations.Deltas, -_scope.MaxUpwardDeviation, _scope.MaxDownwardDeviation, plot.Y, plot.Bottom);
        float zero = y.At(0);
        for (int room = 1; room < rooms; room++)
            sketch.Fill(new Area(MathF.Round(plot.X + plot.Width * room / rooms), plot.Y, 1f, plot.Height), style.Grid);
        sketch.Fill(new Area(plot.X, MathF.Round(zero), plot.Width, 1f), GameCanvas.ToRgba(MG.Color.Gray));

        LinePoints Place(AttemptLine line)
        {
            var xs = new float[line.RoomsCompleted + 1];
            var ys = new float[line.RoomsCompleted + 1];
            xs[0] = plot.X;
            ys[0] = zero;
            for (int room = 0; room < line.RoomsCompleted; room++)
            {
                xs[room + 1] = plot.X + plot.Width * (room + 1) / rooms;
                ys[room + 1] = y.At(line.CumulativeDeviations[room]);
            }
            return new LinePoints(xs, ys);
        }

        var lines = _model.Attempts;
        // The latest line is the attempt being played only once that attempt has finished a room.
        int current = lines.Count > 0 && lines[^1].ChronologicalIndex == attempts ? lines.Count - 1 : -1;
        for (int i = 0; i < lines.Count; i++)
        {
            if (i != current && i != _scope.BestIdx)
                Paint.Line(sketch, Place(lines[i]), Rgba.White.Times(0.35f), 1f);
        }
        Paint.Line(sketch, Place(_model.SobLine), GameCanvas.ToRgba(palette.Sob), 1.5f);
        if (lines.Count > 0 && _scope.BestIdx != current)
            Paint.Line(sketch, Place(lines[_scope.BestIdx]), GameCanvas.ToRgba(palette.Best), 1.5f);
        if (current < 0)
            return;
        Paint.Line(sketch, Place(lines[current]), GameCanvas.ToRgba(palette.Last), 2.5f);

        if (!SpeebrunConsistencyTrackerModule.Settings.TrajectoryWidgetDelta)
            return;
        long delta = TrajectoryModel.DevAtRoom(lines[current], lines[current].RoomsCompleted - 1);
        string text = TrajectoryChart.FormatDev(delta);
        TextStyle label = style.Label with { Colour = GameCanvas.ToRgba(delta <= 0 ? palette.Ahead : palette.Behind) };
        // On a backing of its own, since every line starts under it.
        sketch.Fill(new Area(plot.X - 2f, plot.Y - 2f, sketch.Width(text, label) + 4f, sketch.LineHeight(label) + 4f), style.TooltipBack);
        sketch.Text(text, plot.X, plot.Y, label);
    }
}
