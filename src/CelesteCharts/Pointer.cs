/*
 * Turns successive PointerInput samples into button edges, clicks, double clicks, drags and wheel
 * steps, plus a single capture owner. Update compares each sample with the previous one and keeps
 * press points, drag flags and click timing in arrays indexed by button value. PointerFeed wraps
 * one Pointer and advances it only once per real frame, turning a running wheel total into whole
 * detents; Blank advances it with buttons up and no wheel. Widgets read the flags after the feed
 * and claim the pointer with Capture, which lasts until all buttons are up.
 */
namespace Celeste.Mod.CelesteCharts;

/// <summary>
/// The pointer over a surface, in the surface's design units, with the frame's button edges,
/// click timing, drags, the wheel and whether a widget owns the pointer.
/// </summary>
/// <remarks>
/// A move with a button still held is a drag once it has gone <see cref="DragThreshold"/> from the
/// press: until then it is a click. A double click is two clicks within
/// <see cref="DoubleClickSeconds"/> and <see cref="DoubleClickDistance"/>, timed by the frames' own
/// seconds.
/// </remarks>
internal sealed class Pointer
{
    private PointerInput _now;
    private PointerInput _before;
    private bool _started;
    /// <summary>
    /// Where each button last went down; read for drag distance and PressedAt.
    /// </summary>
    private readonly float[] _pressX = new float[3];
    private readonly float[] _pressY = new float[3];
    /// <summary>
    /// Set once a held button has moved the threshold away; stays set until the next press.
    /// </summary>
    private readonly bool[] _dragging = new bool[3];
    /// <summary>
    /// One-frame flags, cleared at the start of every Update.
    /// </summary>
    private readonly bool[] _clicked = new bool[3];
    private readonly bool[] _doubleClicked = new bool[3];
    private readonly bool[] _dragEnded = new bool[3];

    // seconds since the last click with the button; the first click never doubles
    private readonly float[] _sinceClick = [float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity];
    /// <summary>
    /// Where each button's last single click landed, for the double-click distance test.
    /// </summary>
    private readonly float[] _lastClickX = new float[3];
    private readonly float[] _lastClickY = new float[3];

    /// <summary>
    /// How far the pointer must travel with a button down before it is a drag.
    /// Design units.
    /// </summary>
    public float DragThreshold { get; init; } = 4f;

    /// <summary>
    /// The longest gap between two clicks that still doubles them, in seconds
    /// -- measured against the frame's own time (<see cref="PointerInput.Seconds"/>), not a count of
    /// updates.
    /// </summary>
    public float DoubleClickSeconds { get; init; } = 0.35f;

    /// <summary>
    /// How far apart two clicks may be, in design units, to double.
    /// </summary>
    public float DoubleClickDistance { get; init; } = 6f;

    /// <summary>
    /// This frame's input, as fed.
    /// </summary>
    public PointerInput Input => _now;

    /// <summary>
    /// The pointer's horizontal position, design units.
    /// </summary>
    public float X => _now.X;

    /// <summary>
    /// The pointer's vertical position, design units.
    /// </summary>
    public float Y => _now.Y;

    /// <summary>
    /// True when the pointer moved since the last update.
    /// </summary>
    public bool Moved => _started && (_now.X != _before.X || _now.Y != _before.Y);

    /// <summary>
    /// Wheel detents this update.
    /// </summary>
    public int Wheel => _now.Wheel;

    /// <summary>
    /// The id of the widget that owns the pointer; 0 when none does. Freed once no button is held.
    /// </summary>
    public int CapturedBy { get; private set; }

    /// <summary>
    /// The number of updates so far (1 on the first call to <see cref="Update"/>).
    /// Widget state keyed on an event in a particular frame holds the last frame seen.
    /// </summary>
    public long Updates { get; private set; }

    /// <summary>
    /// Reads this frame's input: button edges, clicks, double clicks and drags. The real surface
    /// and a test feed it the same way.
    /// </summary>
    public void Update(in PointerInput input)
    {
        // Counts from 1, so state stamped with -1 or 0 never matches a real update.
        Updates++;
        // On the first sample the previous one is the sample itself, so a button already down
        // gives no press edge and nothing counts as moved.
        _before = _started ? _now : input;

        _now = input;
        _started = true;

        for (var b = 0; b < 3; b++)
        {
            // The loop index doubles as the enum value and as the index into every per-button
            // array.
            var button = (PointerButton)b;

            _clicked[b] = _doubleClicked[b] = _dragEnded[b] = false;
            // Time accrues every frame whether or not anything happens; infinity stays infinity
            // until a single click sets it to zero.
            _sinceClick[b] += input.Seconds;

            // A press records the starting point and clears any earlier drag, so each drag is
            // measured from its own press.
            if (Pressed(button))
            {
                _pressX[b] = input.X;
                _pressY[b] = input.Y;
                _dragging[b] = false;
            }
            else if (Held(button) && !_dragging[b])
            {
                // Squared distances avoid a square root: with the default threshold 4, a move of
                // (3, 3) gives 18 ≥ 16 and starts a drag, (2, 3) gives 13 and does not.
                var dx = input.X - _pressX[b];
                var dy = input.Y - _pressY[b];
                _dragging[b] = dx * dx + dy * dy >= DragThreshold * DragThreshold;
            }
            else if (Released(button))
            {
                // A release that followed a drag ends the drag and is never a click.
                if (_dragging[b])
                {
                    _dragEnded[b] = true;
                }
                else
                {
                    _clicked[b] = true;

                    // Measured between the two release spots, not from the press.
                    var dx = input.X - _lastClickX[b];
                    var dy = input.Y - _lastClickY[b];
                    // With the defaults, a click 0.2 s and (3, 4) away from the last gives 25 ≤ 36
                    // within 0.35 s, a double click.
                    _doubleClicked[b] =
                        _sinceClick[b] <= DoubleClickSeconds
                        && dx * dx + dy * dy <= DoubleClickDistance * DoubleClickDistance;

                    // reset so a triple click is two doubles, not three singles
                    _sinceClick[b] = _doubleClicked[b] ? float.PositiveInfinity : 0f;
                    // This click's spot becomes the reference for the next double-click test.
                    _lastClickX[b] = input.X;
                    _lastClickY[b] = input.Y;
                }
            }
        }

        // Checked after the edges, so capture survives a release while another button is still
        // held and ends only when all three are up.
        if (CapturedBy != 0 && !_now.Left && !_now.Right && !_now.Middle)
            CapturedBy = 0;
    }

    /// <summary>
    /// Edge tests compare only this sample with the last one, so a press and release that both fall
    /// between two samples are never seen.
    /// </summary>
    public bool Pressed(PointerButton button = PointerButton.Left) => _now.Holds(button) && !_before.Holds(button);

    public bool Held(PointerButton button = PointerButton.Left) => _now.Holds(button);

    public bool Released(PointerButton button = PointerButton.Left) => !_now.Holds(button) && _before.Holds(button);

    /// <summary>
    /// True only on the release frame of a press that never became a drag.
    /// </summary>
    public bool Clicked(PointerButton button = PointerButton.Left) => _clicked[(int)button];

    public bool DoubleClicked(PointerButton button = PointerButton.Left) => _doubleClicked[(int)button];

    /// <summary>
    /// True while the button is held and has travelled far enough to be a drag.
    /// </summary>
    public bool Dragging(PointerButton button = PointerButton.Left) => Held(button) && _dragging[(int)button];

    /// <summary>
    /// True on the frame a drag ends.
    /// </summary>
    public bool DragEnded(PointerButton button = PointerButton.Left) => _dragEnded[(int)button];

    /// <summary>
    /// Where the held button was pressed, design units; meaningful while
    /// <see cref="Dragging"/> is true.
    /// </summary>
    public (float X, float Y) PressedAt(PointerButton button = PointerButton.Left) =>
        (_pressX[(int)button], _pressY[(int)button]);

    /// <summary>
    /// How far the pointer moved since the last update, design units -- whether a button is held
    /// or not; <see cref="Dragging"/> is what tells a drag.
    /// </summary>
    public (float X, float Y) Delta => (_now.X - _before.X, _now.Y - _before.Y);

    /// <summary>
    /// Pressed is only true on the press frame, so the current position here is the press position.
    /// </summary>
    public bool PressedIn(Area area, PointerButton button = PointerButton.Left) =>
        Pressed(button) && area.Contains(X, Y);

    /// <summary>
    /// True while dragging and the drag <b>started</b> in <paramref name="area"/> -- the pointer's
    /// position this frame notwithstanding: a drag that began on something belongs to it, off it or
    /// on.
    /// </summary>
    public bool DraggingFrom(Area area, PointerButton button = PointerButton.Left) =>
        PressedAt(button) is var (x, y) && Dragging(button) && area.Contains(x, y);

    /// <summary>
    /// Takes the pointer for widget <paramref name="id"/> -- false if another widget
    /// already holds it and this one should not start interacting. A release frees it.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">0 is reserved -- it means "nothing holds it".</exception>
    public bool Capture(int id)
    {
        if (id == 0)
            throw new ArgumentOutOfRangeException(nameof(id), "0 means nothing has captured the pointer");

        // Another owner blocks; asking again with the current owner's id succeeds, so a widget may
        // capture every frame.
        if (CapturedBy != 0 && CapturedBy != id)
            return false;

        CapturedBy = id;
        return true;
    }

    /// <summary>
    /// True when no widget, or widget <paramref name="id"/> itself, holds the pointer.
    /// </summary>
    public bool FreeFor(int id) => CapturedBy == 0 || CapturedBy == id;
}

/// <summary>
/// Makes sure the pointer is updated exactly once per real frame, however many times a chart's step
/// runs.
///
/// A visible surface entity may be updated more than once in a displayed frame, which would step
/// a stateful widget twice off the same input -- a drag would lose a step, a click would fire twice,
/// a timed window would run too fast. So the feed is guarded on the real frame, not on the step.
/// </summary>
internal sealed class PointerFeed
{
    /// <summary>
    /// long.MinValue makes the first frame number seen always due.
    /// </summary>
    private long _frame = long.MinValue;
    private int _wheelTotal;
    /// <summary>
    /// False until the first Feed or Blank, which only records the total.
    /// </summary>
    private bool _wheelKnown;

    /// <summary>
    /// The pointer itself -- fed once per real frame.
    /// </summary>
    public Pointer Pointer { get; } = new();

    /// <summary>
    /// True the first time <paramref name="frame"/> is met -- once per real frame, however many
    /// steps it runs.
    /// </summary>
    public bool Due(long frame) => frame != _frame;

    /// <summary>
    /// Feeds the pointer once per real frame. Wheel detents are taken off the running wheel total
    /// in steps of 120; what is left over carries to a later frame, so a reading taken twice within
    /// one frame does not double them.
    /// </summary>
    public void Feed(long frame, in PointerInput input, int wheelTotal)
    {
        // A second step in the same frame returns here, leaving the pointer and its one-frame
        // flags untouched.
        if (!Due(frame))
            return;

        _frame = frame;

        // the first reading only sets the baseline
        var detents = 0;
        if (_wheelKnown)
        {
            // Integer division truncates toward zero: a total rising 250 gives 2 detents and moves
            // the baseline 240, leaving 10 for later; falling 250 gives -2 and leaves -10.
            detents = (wheelTotal - _wheelTotal) / 120;
            _wheelTotal += detents * 120;
        }
        else
        {
            _wheelTotal = wheelTotal;
            _wheelKnown = true;
        }

        // Only the wheel is replaced; position, buttons, modifiers and seconds pass through.
        Pointer.Update(input with { Wheel = detents });
    }

    /// <summary>
    /// The same bookkeeping as <see cref="Feed"/> with the buttons and the wheel left out: the wheel's
    /// total is still taken up, so the detents not spent do not all arrive at once when the reading
    /// comes back.
    /// </summary>
    public void Blank(long frame, in PointerInput input, int wheelTotal)
    {
        if (!Due(frame))
            return;

        _frame = frame;
        // The baseline jumps to the current total, so scrolling during blank frames, and any
        // remainder, is dropped rather than delivered later.
        _wheelTotal = wheelTotal;
        _wheelKnown = true;

        // Buttons read up, so a button held before a blank frame shows a release edge on it and
        // can end a drag, register a click or free the capture.
        Pointer.Update(new PointerInput(input.X, input.Y, false, false, false, 0, false, false, false, input.Seconds));
    }
}
