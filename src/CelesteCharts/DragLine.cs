/*
 * Turns pointer readings into a drag of a single chart line along one axis, picking it up when a
 * left press lands near it inside the plot and moving it until the button is released. The caller
 * passes the line's current pixel each frame and reads DragPixel, Dragging, Released and Cancelled
 * back; Released and Cancelled last one update. Working on whichever pointer coordinate runs
 * across the line lets one code path serve both orientations.
 */
using System;
using System.Linq;

namespace Celeste.Mod.CelesteCharts;

/// <summary>
/// A line in a plot that follows the mouse across its own direction while the left button is held:
/// a row runs left-right and moves up-down, a column runs up-down and moves left-right. A horizontal
/// one computes the same thing as a vertical one with the two axes swapped.
///
/// <see cref="GrabDistance"/> decides whether a press picks the line up; a drag that has started
/// runs until the button is let go regardless of where the pointer is.
/// </summary>
internal sealed class DragLine
{
    /// <summary>The shared capture, for the same reason as <see cref="ButtonBar"/>.</summary>
    public DragLine(int captureId, bool vertical)
    {
        // Capture id 0 is reserved to mean the pointer is free, so a line may not claim it.
        if (captureId == 0) throw new ArgumentOutOfRangeException(nameof(captureId), "0 means nothing has captured the pointer");
        CaptureId = captureId;
        Vertical = vertical;
    }

    public int CaptureId { get; }
    public bool Vertical { get; }

    private UpdateWatch _watch;

    /// <summary>Closer than this and the line is picked up; further away and a held button does nothing to it.</summary>
    public float GrabDistance { get; set; } = 6;

    /// <summary>Whether the pointer is close enough to the line to grab it and not already serving another hit.</summary>
    public bool Hovered { get; private set; }

    /// <summary>Whether the line is currently following the pointer.</summary>
    public bool Dragging { get; private set; }

    /// <summary>The pixel the line would be drawn at, where the pointer has it this frame: the axis position,
    /// not the pointer's own coordinate along it.</summary>
    public float DragPixel { get; private set; }

    /// <summary>
    /// Line pixel minus pointer coordinate at the moment of grabbing, added back to the pointer on
    /// every later frame.
    /// </summary>
    private float _grabOffset;
    /// <summary>
    /// The clamped pixel the drag began at, compared on release to decide whether anything actually
    /// moved.
    /// </summary>
    private float _startPixel;

    /// <summary>True for the one update the line is let go in a different place from where it was grabbed.</summary>
    public bool Released { get; private set; }

    /// <summary>True for the update a right click cancelled the drag.</summary>
    public bool Cancelled { get; private set; }

    /// <summary>The grip a chart draws on a line, according to whichever way it lies.</summary>
    public CursorShape Cursor => Vertical ? CursorShape.ResizeHorizontal : CursorShape.ResizeVertical;

    /// <summary>Call once per frame with the plot and the pixel the line is drawn at.</summary>
    public void Update(Pointer pointer, Area plot, float linePixel)
    {
        // Both flags are one-update events and are cleared before anything else runs.
        Released = Cancelled = false;

        // A missed update means the button may have been let go unseen, so no drag survives it.
        if (_watch.Missed(pointer))
        {
            Dragging = false;
        }

        // The pointer's coordinate across the line, and the plot's extent in that direction.
        float pointerAxis = Vertical ? pointer.X : pointer.Y;
        float lineMin = Vertical ? plot.X : plot.Y;
        float lineMax = Vertical ? plot.Right : plot.Bottom;

        if (Dragging)
        {
            // A right click cancels the drag.
            if (pointer.Pressed(PointerButton.Right))
            {
                Dragging = false;
                Cancelled = true;
            }
            else
            {
                // The line follows the pointer, keeping the offset it was grabbed at, inside the plot.
                DragPixel = Clamped.Within(pointerAxis + _grabOffset, lineMin, lineMax);
                if (!pointer.Held(PointerButton.Left))
                {
                    Dragging = false;
                    // Letting go where it was grabbed reports no release, so a click without
                    // movement changes nothing.
                    Released = DragPixel != _startPixel;
                }
            }
            Hovered = Dragging;
            // A cancel, or a release that did not move the line, falls through to the hover test
            // in the same update.
            if (Dragging || Released) return;
        }

        // Measured against the pixel the line is actually drawn at, so clicking where it visibly is
        // works.
        float on = MathF.Round(linePixel);
        // The line counts only if its rounded pixel lies inside the plot's extent, the pointer is
        // within GrabDistance of it and along its length, and nothing else holds the pointer.
        Hovered = on >= lineMin && on <= lineMax
            && Near(pointerAxis, on)
            && Across(pointer, plot)
            && pointer.FreeFor(CaptureId);

        if (Hovered && pointer.Pressed(PointerButton.Left) && pointer.Capture(CaptureId))
        {
            Dragging = true;
            // The start pixel is clamped the same way DragPixel is during the drag, so Released
            // compares like with like.
            DragPixel = _startPixel = Clamped.Within(linePixel, lineMin, lineMax);
            // Where the line was against the pointer at the moment of grabbing, so the two move
            // together from wherever they already are: without it the first frame of a drag would
            // snap the line to be under the cursor even though the mouse had not moved.
            _grabOffset = linePixel - pointerAxis;
        }
    }

    /// <summary>Whether the pointer is within grabbing distance of the line.</summary>
    private bool Near(float along, float linePixel) => Math.Abs(along - linePixel) <= GrabDistance;

    /// <summary>Whether the pointer is somewhere along the line's own length inside the plot, so a
    /// line cannot be grabbed from outside it.</summary>
    private bool Across(Pointer pointer, Area plot) => Vertical
        ? pointer.Y >= plot.Y && pointer.Y <= plot.Bottom
        : pointer.X >= plot.X && pointer.X <= plot.Right;
}
