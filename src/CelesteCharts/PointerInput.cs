/*
 * Carries one frame's pointer sample as an immutable record, and UpdateWatch detects pointer
 * updates that went by between a consumer's calls.
 */
namespace Celeste.Mod.CelesteCharts;

/// <summary>
/// One frame's worth of pointer input, in the surface's own design-unit coordinates.
/// <para>
/// This is what a test holds while a widget runs -- which is most of why
/// <see cref="Pointer.Update"/> takes an input rather than polling the mouse: recording a drag, a
/// cancel and a second click now means writing the motion, rather than driving an actual mouse through
/// an actual window at the right moment. <see cref="Seconds"/> is the frame's time, so the
/// double-click window is timed, not just counted.
/// </para>
/// </summary>
internal readonly record struct PointerInput(
    float X,
    float Y,
    bool Left = false,
    bool Right = false,
    bool Middle = false,
    int Wheel = 0,
    bool Shift = false,
    bool Ctrl = false,
    bool Alt = false,
    float Seconds = 1f / 60f
)
{
    /// <summary>
    /// Every button other than Left and Right reads the Middle flag.
    /// </summary>
    public bool Holds(PointerButton button) => button switch
    {
        PointerButton.Left => Left,
        PointerButton.Right => Right,
        _ => Middle,
    };
}

/// <summary>
/// Notices updates on which a pointer was not fed.
/// </summary>
internal struct UpdateWatch
{
    /// <summary>
    /// The update a pointer was last fed on.
    /// </summary>
    private long _seen;

    /// <summary>
    /// Whether more than one update passed since the last call -- the pointer went unfed in
    /// between. Records the current update.
    /// </summary>
    public bool Missed(Pointer pointer)
    {
        // _seen starts at 0, so the first call at Updates 1 reports nothing missed; seeing 5 after
        // 3 means update 4 went unseen.
        var missed = pointer.Updates - _seen > 1;
        _seen = pointer.Updates;
        return missed;
    }
}
