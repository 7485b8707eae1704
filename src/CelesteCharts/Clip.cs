/*
 * Moves a mark by an offset and trims it to a window before it is drawn. Fills are cut down to
 * their overlap with the window. Text is kept only when the window holds its whole box. Lines go
 * through Segment, which calls Edge once for each window side. Each call narrows an enter/leave
 * interval over the segment's 0 to 1 parameter, and Segment then rebuilds both endpoints from what
 * is left. Any other kind is refused.
 */
using System;

namespace Celeste.Mod.CelesteCharts;

internal static class Clip
{
    /// <summary>
    /// Where a mark lands once shifted by <paramref name="dx"/>/<paramref name="dy"/> and held
    /// to the visible <paramref name="window"/>. False when the mark is not to be drawn:
    /// a fill or line with nothing inside the window, or text not wholly inside it.
    /// </summary>
    public static bool To(Area window, in Mark mark, float dx, float dy, out Mark shown)
    {
        shown = mark.Offset(dx, dy);
        switch (mark.Kind)
        {
            case MarkKind.Fill:
                {
                    // Only the part of the rectangle inside the window is kept
                    var held = shown.Box.Intersect(window);
                    if (held.IsEmpty)
                    {
                        return false;
                    }
                    shown = shown with { X1 = held.X, Y1 = held.Y, X2 = held.Right, Y2 = held.Bottom };
                    return true;
                }
            case MarkKind.Text:
                // Drawn whole or not at all: a number shears through its glyphs if cut
                return window.Holds(shown.Box);
            case MarkKind.Line:
                return Segment(window, ref shown);
            default:
                // A kind with no case here is never drawn.
                return false;
        }
    }

    /// <summary>
    /// Slab test: trim the segment to the part that lies inside the window on both
    /// axes, or report that none of it does.
    /// </summary>
    private static bool Segment(Area window, ref Mark line)
    {
        float ax = line.X1, ay = line.Y1;
        // In this method dx/dy are the segment's direction, not the offset passed to To: the point
        // at parameter t is (ax + t*dx, ay + t*dy).
        float dx = line.X2 - ax, dy = line.Y2 - ay;
        float enter = 0f, leave = 1f;

        // Worked case: window X 0 to 100, segment x -50 to 50, so dx = 100. This call gives alpha
        // = -50 / -100 = 0.5, so enter = 0.5. The next gives 150 / 100 = 1.5, so leave stays 1.
        // The kept segment runs from x 0 to 50.
        if (!Edge(-dx, ax - window.X, ref enter, ref leave))
        {
            return false;
        }
        if (!Edge(dx, window.Right - ax, ref enter, ref leave))
        {
            return false;
        }
        if (!Edge(-dy, ay - window.Y, ref enter, ref leave))
        {
            return false;
        }
        if (!Edge(dy, window.Bottom - ay, ref enter, ref leave))
        {
            return false;
        }

        // Both ends are rebuilt from the saved start and direction. When enter equals leave, the
        // segment touched the window at one point and survives with zero length.
        line = line with
        {
            X1 = ax + (enter * dx),
            Y1 = ay + (enter * dy),
            X2 = ax + (leave * dx),
            Y2 = ay + (leave * dy),
        };
        return true;
    }

    // One clipping edge, with the segment parametrised from 0 to 1: p<0 means the segment
    // enters through this edge and raises the start, p>0 means it leaves and lowers the end.
    // p == 0 is a segment parallel to the edge, kept whole when on the inside (q >= 0).
    // False once the segment is gone.
    private static bool Edge(float p, float q, ref float enter, ref float leave)
    {
        if (p == 0f)
        {
            // A parallel segment with q < 0 lies wholly outside this edge, so the whole segment is
            // dropped.
            return q >= 0f;
        }
        float alpha = q / p;
        if (p < 0f)
        {
            // Entering after the current exit point leaves an empty interval.
            if (alpha > leave)
            {
                return false;
            }
            enter = Math.Max(enter, alpha);
        }
        else
        {
            if (alpha < enter)
            {
                return false;
            }
            leave = Math.Min(leave, alpha);
        }
        return true;
    }
}
