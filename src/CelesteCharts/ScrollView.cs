/*
 * Scrolls a window of content along one axis, easing an offset toward a target. Resize supplies
 * the window and content length that every other member measures against; until it runs, the
 * window is empty and nothing scrolls. Update turns wheel, thumb, track and content drags into
 * target changes, then eases. Drawing code translates by DrawOffset and maps coordinates through
 * ContentX/ContentY and ScreenX/ScreenY. ScrollTo, JumpTo and Reveal move the target from code.
 */
using System;

namespace Celeste.Mod.CelesteCharts;

/// <summary>A scrolling viewport with a scrollbar along one axis: wheel, track paging, thumb drag and content
/// drag, all easing toward a target offset. Vertical by default; <see cref="Horizontal"/> scrolls along x.</summary>
internal sealed class ScrollView
{
    public ScrollView(int id, bool horizontal = false)
    {
        // Zero is refused since it stands for no capture at all.
        if (id == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(id), "0 means nothing has captured the pointer");
        }

        Id = id;
        Horizontal = horizontal;
    }

    /// <summary>The pointer capture id: one per view, shared with nothing else you draw.</summary>
    public int Id { get; }

    /// <summary>Scrolls along x instead of y.</summary>
    public bool Horizontal { get; }

    /// <summary>The window's size along the scroll axis.</summary>
    private float WindowLength => Horizontal ? Window.Width : Window.Height;

    public Area Window { get; private set; }

    /// <summary>Content size along the scroll axis; set by the last <see cref="Resize"/>.</summary>
    public float ContentLength { get; private set; }

    /// <summary>Where the content is now along the scroll axis, in content-local pixels.</summary>
    public float Offset { get; private set; }

    /// <summary><see cref="Offset"/>, rounded for drawing: translate by this, not by raw <c>Offset</c>.</summary>
    public float DrawOffset => MathF.Round(Offset);

    /// <summary>How fast the offset eases toward its target.</summary>
    public float Easing { get; set; } = 18f;

    /// <summary>Pixels scrolled per wheel unit.</summary>
    public float WheelStep { get; set; } = 120f;

    /// <summary>Thumb and track width along the cross axis, in pixels.</summary>
    public float BarWidth { get; set; } = 8f;

    /// <summary>
    /// Overflow under half a pixel counts as none; a 400 long window over 1000 of content gives
    /// MaxOffset 600.
    /// </summary>
    public float MaxOffset => ContentLength - WindowLength < 0.5f ? 0f : ContentLength - WindowLength;
    public bool Scrolls => MaxOffset > 0f;

    /// <summary>The scrollbar rail along the window's far edge: right when vertical, bottom when horizontal,
    /// spanning the whole window length.</summary>
    public Area Track => Horizontal
        ? new(Window.X, Window.Bottom - BarWidth, Window.Width, BarWidth)
        : new(Window.Right - BarWidth, Window.Y, BarWidth, Window.Height);

    /// <summary>The proportional thumb, at least 24 px long, sliding along the track from the window's start
    /// at offset 0 to its end at <see cref="MaxOffset"/>; the whole track when nothing scrolls.</summary>
    public Area Thumb
    {
        get
        {
            if (!Scrolls)
            {
                return Track;
            }

            // Thumb length follows the visible share: 400 * 400 / 1000 = 160, but never below 24
            // px.
            var length = Math.Max(24f, WindowLength * WindowLength / ContentLength);
            // At Offset 300 of 600 the thumb sits (400 - 160) * 0.5 = 120 px along the track.
            var along = (WindowLength - length) * (Offset / MaxOffset);
            return Horizontal
                ? new(Window.X + along, Track.Y, length, BarWidth)
                : new(Track.X, Window.Y + along, BarWidth, length);
        }
    }

    /// <summary>Sets <paramref name="window"/> and <paramref name="contentLength"/> (along the scroll axis),
    /// clamping the current and target offsets into the new range.</summary>
    public void Resize(Area window, float contentLength)
    {
        Window = window;
        ContentLength = Math.Max(0f, contentLength);
        // Both the target and the current offset are clamped, so shrinking content cannot leave
        // the view past its end.
        _target = Math.Clamp(_target, 0f, MaxOffset);
        Offset = Math.Clamp(Offset, 0f, MaxOffset);
    }

    /// <summary>Maps between screen and content coordinates; only the scroll axis carries the offset.</summary>
    public float ContentY(float screenY) => screenY - Window.Y + (Horizontal ? 0f : DrawOffset);
    /// <summary>
    /// The mapping uses DrawOffset, so hit tests agree with the rounded position content was drawn
    /// at; for a vertical view at Window.Y 100 with DrawOffset 300, screen y 150 is content y 350.
    /// </summary>
    public float ScreenY(float contentY) => contentY + Window.Y - (Horizontal ? 0f : DrawOffset);
    public float ContentX(float screenX) => screenX - Window.X + (Horizontal ? DrawOffset : 0f);
    public float ScreenX(float contentX) => contentX + Window.X - (Horizontal ? DrawOffset : 0f);

    /// <summary>
    /// Where easing heads; Offset trails it unless a drag or JumpTo sets both.
    /// </summary>
    private float _target;

    /// <summary>Eases toward <paramref name="offset"/>, clamped to the scroll range.</summary>
    public void ScrollTo(float offset) => _target = Math.Clamp(offset, 0f, MaxOffset);

    /// <summary>Moves to <paramref name="offset"/> at once, without easing.</summary>
    public void JumpTo(float offset) => Offset = _target = Math.Clamp(offset, 0f, MaxOffset);

    /// <summary>Scrolls a content-local range (along the scroll axis) into view.</summary>
    public void Reveal(float from, float to)
    {
        // Compares against the target rather than the current offset, so repeated calls while
        // easing agree; for a range longer than the window, its start wins.
        if (from < _target)
        {
            ScrollTo(from);
        }
        else if (to > _target + WindowLength)
        {
            ScrollTo(to - WindowLength);
        }
    }

    private bool _draggingThumb, _draggingContent;
    private UpdateWatch _watch;
    /// <summary>
    /// _grabOffset holds Offset plus the press position for a content drag; _grabAt holds the
    /// pointer's distance into the thumb for a thumb drag.
    /// </summary>
    private float _grabOffset, _grabAt;

    /// <summary>Handles the wheel over the window, a press on the thumb (drag it), a press on the track
    /// (page toward the press) and a drag started inside the window off the track (drag the content), then
    /// eases the offset toward its target.</summary>
    public void Update(Pointer pointer)
    {
        var seconds = pointer.Input.Seconds;
        if (_watch.Missed(pointer))
        {
            _draggingThumb = _draggingContent = false;      // a blipped update means the pointer left the window
        }

        var window = Window;
        var inWindow = window.Contains(pointer.X, pointer.Y);
        // Taken once before the offset moves, so this update's hit tests and thumb mapping use the
        // same thumb.
        var thumb = Thumb;
        var point = Horizontal ? pointer.X : pointer.Y;

        // New input is taken only while the view scrolls and pointer.FreeFor(Id) allows it; drags
        // already under way continue below, outside this check.
        if (Scrolls && pointer.FreeFor(Id))
        {
            if (inWindow && pointer.Wheel != 0 && !_draggingThumb)
            {
                // A positive wheel value moves toward the start; one unit is WheelStep pixels.
                _target = Math.Clamp(_target - pointer.Wheel * WheelStep, 0f, MaxOffset);
            }

            // The thumb is tested before the track because it lies on the track.
            if (pointer.PressedIn(thumb, PointerButton.Left) && pointer.Capture(Id))
            {
                _draggingThumb = true;
                _grabAt = point - (Horizontal ? thumb.X : thumb.Y);
            }
            else if (pointer.PressedIn(Track, PointerButton.Left) && pointer.Capture(Id))
            {
                // Pages rather than jumps to the cursor.
                _target = Math.Clamp(
                    _target + (point < (Horizontal ? thumb.X : thumb.Y) ? -1 : 1) * WindowLength * 0.9f,
                    0f, MaxOffset);
            }
            else if (!_draggingContent && pointer.DraggingFrom(Window, PointerButton.Left))
            {
                // A drag that started on the track never moves the content.
                if (!Track.Contains(pointer.PressedAt(PointerButton.Left).X, pointer.PressedAt(PointerButton.Left).Y)
                    && pointer.Capture(Id))
                {
                    _draggingContent = true;
                    // Later updates set Offset to _grabOffset minus the pointer, so the content
                    // follows the pointer, and any distance moved before the drag was recognised
                    // is caught up on its first update.
                    _grabOffset = Offset
                        + (Horizontal ? pointer.PressedAt(PointerButton.Left).X : pointer.PressedAt(PointerButton.Left).Y);
                }
            }
        }

        if (_draggingThumb)
        {
            if (pointer.Held(PointerButton.Left))
            {
                // Example: a window at y 100, 400 long, with a 160 thumb gives travel 240; with
                // MaxOffset 600, _grabAt 20 and the pointer at 240, the offset is (240 - 20 - 100)
                // / 240 * 600 = 300.
                var travel = WindowLength - (Horizontal ? thumb.Width : thumb.Height);
                var start = Horizontal ? window.X : window.Y;

                // A content that fits (`travel` 0) divides by zero, so pin the offset instead of mapping.
                _target = Offset = travel <= 0f ? 0f : Math.Clamp((point - _grabAt - start) / travel * MaxOffset, 0f, MaxOffset);
            }
            else
            {
                _draggingThumb = false;
            }
        }

        if (_draggingContent)
        {
            if (pointer.Held(PointerButton.Left))
            {
                // Setting Offset as well as the target skips easing, so the content tracks the
                // pointer exactly.
                _target = Offset = Math.Clamp(_grabOffset - point, 0f, MaxOffset);
            }
            else
            {
                _draggingContent = false;
            }
        }

        if (Offset != _target)
        {
            // With Easing 18 at 1/60 s, about 26 percent of the remaining gap closes each update;
            // the half-pixel snap below ends the approach.
            Offset += (_target - Offset) * (1f - MathF.Exp(-Easing * seconds));
            if (Math.Abs(_target - Offset) < 0.5f)
            {
                Offset = _target;
            }
        }

        // Uses the thumb from before this update's movement.
        ThumbHot = Scrolls && (_draggingThumb || thumb.Contains(pointer.X, pointer.Y));
    }

    /// <summary>The thumb is held or hovered right now.</summary>
    public bool ThumbHot { get; private set; }

    /// <summary>The content itself is being dragged right now.</summary>
    public bool DraggingContent => _draggingContent;
}
