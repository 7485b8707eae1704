/*
 * Animates a panel's rectangle between a start rectangle and its open place. Open sets both ends
 * and restarts progress, Close and Close(to) switch to the reverse run, and Update advances a
 * linear progress by elapsed seconds over Seconds. Frame and Amount read that progress through an
 * out-cubic ease. Item and State stay set until a closing run reaches zero, when both reset.
 */
namespace Celeste.Mod.CelesteCharts;

/// <summary>
/// Where a focusable helper's panel is this moment: closed, coming open, open, or going
/// closed.
/// </summary>
internal enum FocusState
{
    Closed,
    Opening,
    Open,
    Closing,
}

/// <summary>
/// A helper panel's travel between its arrow and its place: the frame between two
/// rectangles along an out-cubic ease, advanced by the seconds given to <see cref="Update"/>.
/// </summary>
internal sealed class FocusTransition
{
    /// <summary>
    /// How long the panel's moving in takes between its arrow and its place, in seconds.
    /// </summary>
    public float Seconds { get; init; } = 0.18f;

    /// <summary>
    /// Linear progress from 0 at From to 1 at To; only Open and Update change it.
    /// </summary>
    private float _t;

    /// <summary>
    /// The helper the panel belongs to (its list index) while the transition runs, -1 once done.
    /// </summary>
    public int Item { get; private set; } = -1;

    public FocusState State { get; private set; } = FocusState.Closed;

    /// <summary>
    /// The frame's rectangle at the start of the travel -- the arrow's square; <see cref="To"/> is
    /// the place once opened.
    /// </summary>
    public Area From { get; private set; }

    public Area To { get; private set; }

    /// <summary>
    /// True while anything of the panel is drawn -- migrating, or open.
    /// </summary>
    public bool IsActive => State != FocusState.Closed;

    /// <summary>
    /// True once the content may show -- only while open: the frame migrates first and the
    /// content is in its place once it has arrived.
    /// </summary>
    public bool ShowsContent => State == FocusState.Open;

    /// <summary>
    /// How far the moving of the panel has gone along <see cref="Seconds"/> -- 0 at the arrow,
    /// 1 once in place -- the same eased amount the frame renders.
    /// </summary>
    public float Amount => Ease(_t);

    /// <summary>
    /// The panel's rectangle this moment -- between the arrow and its place along the ease.
    /// </summary>
    public Area Frame
    {
        get
        {
            // For example progress 0.5 eases to 1 - 0.5³ = 0.875, so the frame is already seven
            // eighths of the way.
            var t = Ease(_t);
            return new Area(
                Lerp(From.X, To.X, t),
                Lerp(From.Y, To.Y, t),
                Lerp(From.Width, To.Width, t),
                Lerp(From.Height, To.Height, t)
            );
        }
    }

    /// <summary>
    /// Opens the panel for <paramref name="item"/>: it moves from the arrow's rectangle to the
    /// place. A zero duration settles at once.
    /// </summary>
    public void Open(int item, Area from, Area to)
    {
        Item = item;
        From = from;
        To = to;

        // Progress restarts at 0 even when a previous run was mid-close, so the frame snaps to the
        // new From.
        _t = 0f;
        State = Seconds <= 0f ? FocusState.Open : FocusState.Opening;
        if (State == FocusState.Open)
            _t = 1f;
    }

    /// <summary>
    /// Closes the panel back to the helper's arrow; the frame runs its travel in reverse and
    /// the panel is no longer drawn once it has met it (<see cref="IsActive"/> turns false).
    /// </summary>
    public void Close()
    {
        // Closing from Opening reverses from the current progress; Closed and Closing are left
        // unchanged.
        if (State is FocusState.Opening or FocusState.Open)
            State = FocusState.Closing;
    }

    /// <summary>
    /// Closes the panel back to a rectangle of its own, rather than to where it opened from.
    /// </summary>
    public void Close(Area to)
    {
        if (State is not (FocusState.Opening or FocusState.Open))
            return;

        // Changing the start also moves the current frame when progress is below 1, because From
        // is the interpolation start.
        From = to;
        State = FocusState.Closing;
    }

    /// <summary>
    /// Runs the transition along <paramref name="seconds"/> of the chart's own time.
    /// </summary>
    public void Update(float seconds)
    {
        // With the default 0.18 s and 1/60 s frames each step is about 0.093, so opening takes 11
        // updates; a zero or negative duration steps the whole way at once.
        var step = Seconds <= 0f ? 1f : seconds / Seconds;
        switch (State)
        {
            case FocusState.Opening:
                _t = Math.Min(1f, _t + step);
                if (_t >= 1f)
                    State = FocusState.Open;
                break;
            case FocusState.Closing:
                _t = Math.Max(0f, _t - step);
                if (_t <= 0f)
                {
                    State = FocusState.Closed;
                    // Item returns to -1 only when a close completes.
                    Item = -1;
                }
                break;
        }
    }

    // OutCubic over the position of the travel -- the fast first move, then a decelerating
    // settle into the place: the panel does not glide at a constant speed.
    private static float Ease(float t) => 1f - (1f - t) * (1f - t) * (1f - t);

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
