/*
 * Computes tooltip rectangles: At and Beside center a tip horizontally, prefer above the anchor,
 * flip below when above would leave the area, then clamp and round. Separate then pushes later
 * tips off earlier ones in place.
 */
namespace Celeste.Mod.CelesteCharts;

/// <summary>
/// Places something small above or below an item.
/// </summary>
internal static class TooltipLayout
{
    /// <summary>
    /// Centers the tip at <paramref name="x"/>, above (<paramref name="y"/> being its item's top)
    /// -- flipping below when there's no room above, and keeping both inside <paramref name="within"/>.
    /// </summary>
    public static Area At(float x, float y, float width, float height, Area within, float gap = 8f)
    {
        var top = y - gap - height;
        // Flipping happens before clamping, so a tip that fits neither way is still clamped inside
        // within.
        if (top < within.Y)
            top = y + gap;

        // Math.Max keeps the upper bound at least the lower, as Math.Clamp throws otherwise; a tip
        // wider than the area is pinned to its left edge. Example: x 10, width 60, within.X 0
        // gives -20, clamped to 0.
        var left = Math.Clamp(x - width / 2f, within.X, Math.Max(within.X, within.Right - width));
        top = Math.Clamp(top, within.Y, Math.Max(within.Y, within.Bottom - height));
        return new Area(MathF.Round(left), MathF.Round(top), width, height);
    }

    /// <summary>
    /// Centres the tip above <paramref name="item"/>, flipping below by the same rule as
    /// <see cref="At"/> when there is no room above.
    /// </summary>
    public static Area Beside(Area item, float width, float height, Area within, float gap = 8f)
    {
        var above = item.Y - gap - height;
        // Below is measured from the item's bottom, where At measures from the given y.
        if (above < within.Y)
            above = item.Bottom + gap;

        var left = Math.Clamp(
            item.X + item.Width / 2f - width / 2f,
            within.X,
            Math.Max(within.X, within.Right - width)
        );
        above = Math.Clamp(above, within.Y, Math.Max(within.Y, within.Bottom - height));
        return new Area(MathF.Round(left), MathF.Round(above), width, height);
    }

    /// <summary>
    /// Moves each area that overlaps an earlier one out of the way -- above that one, or under its
    /// bottom when there is no room above -- until it overlaps none, at most as many times as there
    /// are areas.
    /// </summary>
    public static void Separate(Area[] areas, Area within, float gap = 2f)
    {
        // Each area is tested only against the ones before it, so the first never moves and
        // earlier ones keep their place.
        for (var i = 1; i < areas.Length; i++)
        {
            // At most one move per area in the array; an area still clashing after that stays
            // where it is.
            for (var step = 0; step < areas.Length; step++)
            {
                var clash = -1;
                for (var j = 0; j < i && clash < 0; j++)
                    if (Overlap(areas[i], areas[j]))
                        clash = j;
                if (clash < 0)
                    break;

                var above = areas[clash].Y - gap - areas[i].Height;
                // Moved areas are not clamped again, so one pushed below can end past within's
                // bottom.
                areas[i] = areas[i] with { Y = above >= within.Y ? above : areas[clash].Bottom + gap };
            }
        }
    }

    /// <summary>
    /// Strict comparisons mean areas that only share an edge do not overlap.
    /// </summary>
    private static bool Overlap(Area a, Area b) =>
        a.X < b.Right && b.X < a.Right && a.Y < b.Bottom && b.Y < a.Bottom;
}
