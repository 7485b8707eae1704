/*
 * Runs the per-update behaviour of an on-screen widget: hover detection, a move or edge resize
 * drag, an opacity fade, and a brief pulse when the caller's data changes. Update is called with
 * the current pointer and data version, may capture the pointer with CaptureId, and updates the
 * drag rectangle. On release it converts that rectangle into a corner-anchored Placement. Placed,
 * Opacity, Pulse, Hovered and Cursor reflect the most recent Update, so the caller reads them
 * after calling it.
 */
using System;

namespace Celeste.Mod.CelesteCharts;

/// <summary>A draggable widget anchored to a screen corner, optionally resizable by its edges.
///
/// The widget tracks its own <see cref="Bounds"/> while a drag is live and only writes the corner-relative
/// <see cref="Placement"/> back on release. Drawing stays a caller concern.</summary>
internal sealed class LiveWidget
{
    private float _opacity;
    private float _pulse;
    private bool _dragging;
    /// <summary>
    /// Starts at a value meaning no version seen yet, so the first real version is recorded without
    /// pulsing.
    /// </summary>
    private long _dataVersion = long.MinValue;
    private UpdateWatch _watch;
    private float _grabX, _grabY;                 // body drag: where the pointer grabbed the widget
    /// <summary>
    /// _grabBounds stays fixed at the rectangle from the press, and each resize is rebuilt from it
    /// and the total pointer travel, so rounding never accumulates.
    /// </summary>
    private Area _dragBounds, _grabBounds;
    private WindowZone _dragZone;
    private float _pressX, _pressY;               // edge drag: where the pointer grabbed the edge

    public LiveWidget(int captureId, WidgetPlacement placement)
    {
        // Zero is refused since it stands for no capture at all.
        if (captureId == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(captureId), "0 means nothing has captured the pointer");
        }

        CaptureId = captureId;
        Placement = placement;
        // Starts at idle opacity so a new widget does not fade in from invisible.
        _opacity = IdleOpacity;
    }

    /// <summary>The distinct id this widget takes its pointer captures with; 0 is not allowed.</summary>
    public int CaptureId { get; }

    /// <summary>Where the widget rests while idle; rewritten after a drag.</summary>
    public WidgetPlacement Placement { get; set; }

    /// <summary>Edges and corners resize the widget; otherwise the whole widget only moves.</summary>
    public bool Resizable { get; set; }

    /// <summary>The size limits an edge drag keeps to.</summary>
    public float MinWidth { get; set; } = 120f;
    public float MinHeight { get; set; } = 60f;
    public float MaxWidth { get; set; } = 960f;
    public float MaxHeight { get; set; } = 540f;

    /// <summary>The zone under the pointer, updated while no drag is live.</summary>
    public WindowZone Zone { get; private set; }

    /// <summary>An edge is mid drag (not a body move) right now.</summary>
    public bool Resizing => _dragging && _dragZone != WindowZone.Body;

    /// <summary>Live while dragging, <see cref="Placement"/> relative to <see cref="Screen"/> otherwise.</summary>
    public Area Bounds => _dragging ? _dragBounds : Placement.Bounds(Screen);
    public float Opacity => _opacity;
    public float Pulse => _pulse;
    public bool Hovered { get; private set; }
    public bool Dragging => _dragging;

    /// <summary>True exactly once, on the update a drag lands: <see cref="Placement"/> has just been rewritten
    /// and needs storing. The caller does not see the release otherwise - by then the capture is gone and
    /// <see cref="Dragging"/> reads false.</summary>
    public bool Placed { get; private set; }

    /// <summary>Cursor for the dragged or hovered zone: resize arrows on edges and corners, a move cursor elsewhere.</summary>
    public CursorShape Cursor
    {
        get
        {
            // During a drag the zone from the press is kept, so the cursor does not flip when the
            // pointer leaves the edge strip.
            var zone = _dragging ? _dragZone : Zone;
            return zone switch
            {
                WindowZone.Left or WindowZone.Right => CursorShape.ResizeHorizontal,
                WindowZone.Top or WindowZone.Bottom => CursorShape.ResizeVertical,
                WindowZone.TopLeft or WindowZone.BottomRight => CursorShape.ResizeDiagonal,
                WindowZone.TopRight or WindowZone.BottomLeft => CursorShape.ResizeDiagonalUp,
                _ => CursorShape.Move,
            };
        }
    }

    /// <summary>Opacity while idle, and how fast the opacity eases toward its target.</summary>
    public float IdleOpacity { get; set; } = 0.55f;
    public float FadeRate { get; set; } = 10f;

    /// <summary>Seconds the new data pulse lasts.</summary>
    public float PulseSeconds { get; set; } = 0.6f;

    /// <summary>Screen size, so <see cref="Placement"/> and the drag clamps know the area.</summary>
    public Area Screen { get; set; } = new(0f, 0f, 1920f, 1080f);

    /// <summary>Width of the strip along each edge that resizes.</summary>
    public float EdgeWidth { get; set; } = 8f;

    /// <summary>Advances the fade and pulse, and runs a move or resize drag.
    ///
    /// <paramref name="dataVersion"/> is the caller's serial for the value on screen: a new one pulses once,
    /// except the very first value seen.</summary>
    public void Update(Pointer pointer, long dataVersion)
    {
        var seconds = pointer.Input.Seconds;
        // Cleared on every update, so Placed holds true only for the one update after release.
        Placed = false;
        if (_watch.Missed(pointer))
        {
            _dragging = false;                     // a blipped update means the pointer left the window
        }

        // A new data version pulses; otherwise the pulse fades out.
        if (dataVersion != _dataVersion)
        {
            if (_dataVersion != long.MinValue)
            {
                _pulse = 1f;
            }

            _dataVersion = dataVersion;
        }
        else if (_pulse > 0f)
        {
            // Linear decay: with PulseSeconds 0.6 and 1/60 s updates the pulse drops about 0.028
            // each update and is gone after 36.
            _pulse = PulseSeconds <= 0f ? 0f : Math.Max(0f, _pulse - seconds / PulseSeconds);
        }

        // Read once before any drag starts, so the press is tested against the resting rectangle.
        var bounds = Bounds;
        Hovered = bounds.Contains(pointer.X, pointer.Y);
        if (!_dragging)
        {
            // Frozen while dragging, so the zone chosen at the press sticks for the whole drag.
            Zone = ZoneAt(bounds, pointer.X, pointer.Y);
        }

        // All four conditions must hold; when the capture fails, the widget stays idle.
        if (!_dragging && Hovered && pointer.Pressed(PointerButton.Left) && pointer.Capture(CaptureId))
        {
            _dragging = true;
            _dragZone = Zone;
            _grabBounds = _dragBounds = bounds;
            // Offset from the widget's corner to the pointer, so a body move keeps the same point
            // under the cursor.
            _grabX = pointer.X - bounds.X;
            _grabY = pointer.Y - bounds.Y;
            _pressX = pointer.X;
            _pressY = pointer.Y;
        }

        if (_dragging)
        {
            if (!pointer.Held(PointerButton.Left))
            {
                _dragging = false;                 // releasing frees the capture too, whatever the zone
                // Re-anchoring to the nearest corner means a widget dropped past the screen's
                // middle now hangs from the opposite side.
                Placement = WidgetPlacement.Nearest(_dragBounds, Screen);
                Placed = true;
            }
            else if (_dragZone == WindowZone.Body)
            {
                // Keeps the whole widget on screen, on whole pixels.
                _dragBounds.X = MathF.Round(Clamped.Within(pointer.X - _grabX, Screen.X, Screen.Right - _dragBounds.Width));
                _dragBounds.Y = MathF.Round(Clamped.Within(pointer.Y - _grabY, Screen.Y, Screen.Bottom - _dragBounds.Height));
            }
            else
            {
                // Edge drags are rebuilt from the press rectangle on every update instead of
                // adding small steps.
                _dragBounds = Resized(_grabBounds, _dragZone, pointer.X - _pressX, pointer.Y - _pressY);
            }
        }

        var target = Hovered || _dragging ? 1f : IdleOpacity;
        // Frame-rate independent easing: with FadeRate 10 at 1/60 s the opacity closes about 15
        // percent of the gap each update.
        _opacity += (target - _opacity) * (1f - MathF.Exp(-FadeRate * seconds));
        // Snaps the last sliver so the value settles exactly on the target.
        if (Math.Abs(target - _opacity) < 0.005f)
        {
            _opacity = target;
        }
    }

    private WindowZone ZoneAt(Area bounds, float x, float y)
    {
        if (!bounds.Contains(x, y))
        {
            return WindowZone.None;
        }

        // Without Resizable every point inside is Body, so Resizing never turns true.
        return Resizable ? EdgeZones.At(bounds, x, y, EdgeWidth) : WindowZone.Body;
    }

    /// <summary>Pulls each dragged side to <c>from</c> + (dx, dy), kept inside the screen and the size limits.</summary>
    private Area Resized(Area from, WindowZone zone, float dx, float dy)
    {
        // Only the sides flagged for the zone move; the others keep the press rectangle's edges.
        var (left, right, top, bottom) = EdgeZones.Sides(zone);
        var x1 = from.X;
        var y1 = from.Y;
        var x2 = from.Right;
        var y2 = from.Bottom;
        if (left)
        {
            // Example: from X 100 to Right 400 with MaxWidth 960, a left drag of -200 stops at the
            // screen edge 0, giving width 400; the left side also can never come closer than
            // MinWidth to the fixed right side.
            x1 = Clamped.Within(x1 + dx, Math.Max(Screen.X, x2 - MaxWidth), x2 - MinWidth);
        }

        if (right)
        {
            x2 = Clamped.Within(x2 + dx, x1 + MinWidth, Math.Min(Screen.Right, x1 + MaxWidth));
        }

        if (top)
        {
            y1 = Clamped.Within(y1 + dy, Math.Max(Screen.Y, y2 - MaxHeight), y2 - MinHeight);
        }

        if (bottom)
        {
            y2 = Clamped.Within(y2 + dy, y1 + MinHeight, Math.Min(Screen.Bottom, y1 + MaxHeight));
        }

        // Edges are rounded before width and height are taken, so the size is always a whole
        // number of pixels too.
        x1 = MathF.Round(x1);
        y1 = MathF.Round(y1);
        x2 = MathF.Round(x2);
        y2 = MathF.Round(y2);
        return new(x1, y1, x2 - x1, y2 - y1);
    }
}
