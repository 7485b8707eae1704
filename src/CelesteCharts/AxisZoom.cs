/*
 * Keeps a zoom window [From, To] inside the unit interval for one chart axis, driven by one Update
 * call per frame with that frame's pointer and plot. Wheel zooms keep the value under the cursor
 * in place. A drag captures the pointer under CaptureId and exposes its offset as PanPixels while
 * held, applying it to the window only on release, so a chart can slide its drawing without
 * recomputing ranges mid-drag. Changed holds for the frame that moved the window, and Range maps
 * the window onto real values.
 */
using Microsoft.Xna.Framework;
using System;

namespace Celeste.Mod.CelesteCharts;

/// One value axis: wheel to zoom around the cursor, a drag on the plot to pan while
/// zoomed, a double-click to restore the whole range.
/// <summary>
/// The window is the unit interval until one is zoomed.
/// </summary>
internal sealed class AxisZoom {
    private float _grabbed;
    private bool _panning;
    private UpdateWatch _watch;

    /// <summary>The unit interval when nothing is zoomed.</summary>
    public double To { get; private set; } = 1;

    /// The narrowest window, as a fraction of the whole range.
    public double MinSpan { get; set; } = 0.02;

    /// <summary>One notch of the wheel.</summary>
    public double WheelFactor { get; set; } = 1.25;

    /// <summary>
    /// Zero is refused because it means no capture at all.
    /// </summary>
    public AxisZoom(int captureId, bool vertical = false) {
        if (captureId == 0) {
            throw new ArgumentOutOfRangeException(nameof(captureId), "0 means nothing has captured the pointer");
        }
        CaptureId = captureId;
        Vertical = vertical;
    }

    public int CaptureId { get; }

    /// Zooms on the pointer's height rather than its width.
    public bool Vertical { get; }

    /// The start of the window in the unit interval.
    public double From { get; private set; }

    /// The window moved this frame.
    public bool Changed { get; private set; }

    /// Over the axis with the left button held, but not zooming: the cursor grabs the
    /// axis, and the visible pixels follow it at a 1:1 rate.
    public bool Panning => _panning;

    /// <summary>
    /// The drag not yet applied to the window, in pixels.
    /// </summary>
    public float PanPixels { get; private set; }

    /// Off means <c>From == 0</c> and <c>To == 1</c>, so a chart can skip dividing by the
    /// window when nothing is zoomed.
    public bool Zoomed => From > 0 || To < 1;

    public CursorShape Cursor => CursorShape.Move;

    /// <summary>
    /// The window mapped onto a range, through the kind's own interpolation.
    /// </summary>
    public (T Min, T Max) Range<T>(IValueKind<T> kind, T min, T max) =>
        (kind.Between(min, max, From), kind.Between(min, max, To));

    public void Reset() {
        // An unzoomed axis is left alone, so Changed is not raised.
        if (!Zoomed) {
            return;
        }
        From = 0;
        To = 1;
        Changed = true;
    }

    /// Once per frame, with the plot the window maps onto.
    public void Update(Pointer pointer, Area plot) {
        Changed = false;
        // A missed frame cannot still be holding the button that started the pan.
        if (_watch.Missed(pointer) && _panning) {
            _panning = false;
            PanPixels = 0;
        }
        float length = Vertical ? plot.Height : plot.Width;
        if (length <= 0) {
            return;
        }
        // Measured from the left, or upward from the bottom for a vertical axis, so a larger value
        // always means further along the axis.
        float along = Vertical ? plot.Bottom - pointer.Y : pointer.X - plot.X;
        double span = To - From;
        if (_panning) {
            if (pointer.Held(PointerButton.Left)) {
                float drag = along - _grabbed;
                // Limited so the window stays inside the whole range.
                float lower = (float)(From / span * length);
                float upper = -(float)((1 - To) / span * length);
                // Negated for a vertical axis so PanPixels is in screen direction, where Y grows
                // downward.
                PanPixels = Math.Clamp(drag, upper, lower) * (Vertical ? -1 : 1);
            } else {
                float drag = Vertical ? -PanPixels : PanPixels;
                // Example: a 100-pixel drag right on a 400-pixel plot with span 0.4 gives a gap of
                // -0.1, moving the window from 0.2..0.6 to 0.1..0.5.
                double gap = -drag / length * span;
                From += gap;
                To += gap;
                // Clamp keeps the span while pulling a window that drifted past either end back
                // inside.
                Clamp(span);
                _panning = false;
                PanPixels = 0;
                Changed = drag != 0;
            }
            return;
        }
        // Zoom and pan start only inside the plot and while no other control holds the pointer.
        if (!(plot.Contains(pointer.X, pointer.Y) && pointer.FreeFor(CaptureId))) {
            return;
        }
        if (pointer.DoubleClicked(PointerButton.Left)) {
            Reset();
            return;
        }
        if (pointer.Wheel != 0) {
            // Example: a whole window, the cursor a quarter across and one notch up: at is 0.25,
            // target 0.8, keep 0.25, giving 0.05..0.85, so 0.25 stays a quarter of the way across.
            double at = From + Math.Clamp(along / length, 0, 1) * span;
            double target = Math.Clamp(span * Math.Pow(WheelFactor, -pointer.Wheel), Math.Min(MinSpan, 1), 1);
            // At the narrowest or the whole span the target equals the span, so nothing changes.
            if (target != span) {
                double keep = (at - From) / span;
                From = at - keep * target;
                To = at - keep * target + target;
                Clamp(target);
                Changed = true;
            }
            return;
        }
        // A pan starts only while zoomed, for a drag that began inside the plot, once the capture
        // is granted.
        if (!(Zoomed && pointer.Dragging(PointerButton.Left) && pointer.DraggingFrom(plot, PointerButton.Left) && pointer.Capture(CaptureId))) {
            return;
        }
        _panning = true;
        (float pressedX, float pressedY) = pointer.PressedAt(PointerButton.Left);
        // Measured from the press point, so motion made before the drag was recognised is kept.
        _grabbed = Vertical ? plot.Bottom - pressedY : pressedX - plot.X;
        PanPixels = 0;
        // With _panning now set, this call takes the pan branch and fills PanPixels on this same
        // frame.
        Update(pointer, plot);
    }

    /// <summary>
    /// Shifts the window without changing its span: From -0.1 with span 0.4 becomes 0..0.4, and To
    /// 1.05 with span 0.4 becomes 0.6..1; the last two lines bound the ends.
    /// </summary>
    private void Clamp(double span) {
        if (From < 0) {
            From = 0;
            To = span;
        }
        if (To > 1) {
            From = 1 - span;
            To = 1;
        }
        From = Math.Max(0, From);
        To = Math.Min(1, To);
    }
}
