/*
 * Answers two hit questions by geometry alone: which boundary of a band layout lies nearest a
 * pixel, and which edge, corner or body zone of a window rectangle a point falls in. Sides then
 * turns a window zone into the set of edges a resize grab in it should move.
 */
using System;

namespace Celeste.Mod.CelesteCharts;

/// <summary>
/// The nearest boundary in a band layout, counting the chart's own edges.
/// </summary>
internal static partial class BandEdges
{
    /// <summary>The index of the boundary nearest to the pixel, counting the chart's own edges. Ties
    /// belong to the lower index.</summary>
    public static int Nearest<TBands>(TBands bands, float pixel)
        where TBands : IBandLayout
    {
        // Boundaries run from 0 to bands.Count inclusive; with no bands only index 0 is tried, and
        // if every distance is NaN the answer stays 0.
        int nearest = 0;
        float nearestDistance = float.PositiveInfinity;
        for (int i = 0; i <= bands.Count; i++)
        {
            float distance = MathF.Abs(At(bands, i) - pixel);
            // The strict comparison keeps the earlier index on a tie.
            if (distance < nearestDistance) { nearestDistance = distance; nearest = i; }
        }
        return nearest;
    }

    /// <summary>Where boundary <paramref name="index"/> lies: the start of that band, or the end of
    /// the last band for index Count.</summary>
    private static float At<TBands>(TBands bands, int index) where TBands : IBandLayout =>
        index < bands.Count || index == 0 ? bands.BandStart(index) : bands.BandStart(index - 1) + bands.WidthOf(index - 1);
}

/// <summary>
/// Where a pointer is on a window: the edge or corner it is over, or the body.
/// </summary>
internal static class EdgeZones
{
    /// <summary>A corner reaches twice as far along an edge as the edge is deep.</summary>
    public static WindowZone At(Area b, float x, float y, float edge)
    {
        // With bounds (0, 0, 100, 100) and edge 4, the left edge band is x < 4, the right is x >=
        // 96, and corner reach is 8 along each edge.
        float corner = 2 * edge;
        bool left = x < b.X + edge, right = x >= b.Right - edge;
        bool top = y < b.Y + edge, bottom = y >= b.Bottom - edge;
        bool nearLeft = x < b.X + corner, nearRight = x >= b.Right - corner;
        bool nearTop = y < b.Y + corner, nearBottom = y >= b.Bottom - corner;

        // Corners are tested before plain edges: x 2, y 6 is in the left band and within 8 of the
        // top, so it is TopLeft rather than Left.
        if ((top && nearLeft) || (left && nearTop)) return WindowZone.TopLeft;
        if ((top && nearRight) || (right && nearTop)) return WindowZone.TopRight;
        if ((bottom && nearLeft) || (left && nearBottom)) return WindowZone.BottomLeft;
        if ((bottom && nearRight) || (right && nearBottom)) return WindowZone.BottomRight;
        // Only after no corner matched does a band count as a single edge: x 2, y 50 gives Left.
        if (left) return WindowZone.Left;
        if (right) return WindowZone.Right;
        if (top) return WindowZone.Top;
        if (bottom) return WindowZone.Bottom;
        return WindowZone.Body;
    }

    /// <summary>Which of the four edges a grab in this zone moves; none for the body.</summary>
    public static (bool Left, bool Right, bool Top, bool Bottom) Sides(WindowZone zone) => (
        zone is WindowZone.Left or WindowZone.TopLeft or WindowZone.BottomLeft,
        zone is WindowZone.Right or WindowZone.TopRight or WindowZone.BottomRight,
        zone is WindowZone.Top or WindowZone.TopLeft or WindowZone.TopRight,
        zone is WindowZone.Bottom or WindowZone.BottomLeft or WindowZone.BottomRight);
}
