/*
 * Chooses how many columns and rows of equal tiles to lay out in a fixed window so the tiles come
 * out as large as possible. Plan tries every column count from one up to the tile count and sizes
 * the tile from both the row and the column budget at the given aspect. It keeps the best
 * candidate and falls back to a single column when none fits. GridPlan then carries the chosen
 * split and turns a tile index into an offset. Plan keeps no state, so calls may come in any
 * order.
 */
using System;

namespace Celeste.Mod.CelesteCharts;

/// <summary>What <see cref="GridLayout.Plan"/> answers: the column by row split <see cref="TileWidth"/> and <see cref="TileHeight"/>
/// describe, with its real extents, and whether it <see cref="Overflows"/> the given height.</summary>
internal readonly record struct GridPlan(
    int Columns,
    int Rows,
    float TileWidth,
    float TileHeight,
    float Gutter,
    float ContentHeight,
    bool Overflows)
{
    /// <summary>Where the tile <paramref name="index"/> rests, measured from the grid's own corner.</summary>
    public (float X, float Y) TileAt(int index) =>
        Columns <= 0
            ? (0f, 0f)
            : (index % Columns * (TileWidth + Gutter), index / Columns * (TileHeight + Gutter));

    /// <summary>Total width the grid occupies, gutters included.</summary>
    public float ContentWidth => Columns > 0 ? Columns * TileWidth + (Columns - 1) * Gutter : 0f;
}

/// <summary>Splits a fixed-size rectangular window into a grid of equal-sized tiles.</summary>
internal static class GridLayout
{
    /// <summary>Picks the column/row count and tile size that fit <paramref name="tiles"/> tiles into a
    /// <paramref name="width"/> by <paramref name="height"/> window.
    ///
    /// Tile width is tile height times <paramref name="aspect"/>. Every column count is tried and the tallest
    /// tile wins; ties go to the shorter grid. Tile height is kept within
    /// <c>[<paramref name="minTileHeight"/>, <paramref name="maxTileHeight"/>]</c>
    /// and the returned <see cref="GridPlan"/> reports whether the grid spills past the window.</summary>
    public static GridPlan Plan(
        int tiles,
        float width,
        float height,
        float gutter,
        float aspect = 1.45f,
        float minTileHeight = 0f,
        float maxTileHeight = float.PositiveInfinity)
    {
        // Empty or degenerate input yields a zero-sized plan that reports no overflow and whose
        // TileAt always returns the origin.
        if (tiles <= 0 || width <= 0f || height <= 0f || aspect <= 0f)
        {
            return new GridPlan(0, 0, 0f, 0f, gutter, 0f, false);
        }

        GridPlan? best = null;
        // Example with 5 tiles in 300 by 200, gutter 10, aspect 1.45: three columns give two rows,
        // a column budget of 93.3 and a row budget of 95, so the tile is 93.3 / 1.45 ≈ 64.4 tall,
        // beating two columns (60) and four (46.6).
        for (var columns = 1; columns <= tiles; columns++)
        {
            // Ceiling division: 5 tiles in 3 columns need 2 rows.
            var rows = (tiles + columns - 1) / columns;
            var column = (width - (columns - 1) * gutter) / columns;
            var row = (height - (rows - 1) * gutter) / rows;
            // The column budget only shrinks as the column count grows, so once it reaches zero no
            // later count can help.
            if (column <= 0f)
            {
                break;
            }

            // The tallest tile the row and column budgets allow, capped at the maximum.
            var tileHeight = Math.Min(Math.Min(row, maxTileHeight), column / aspect);
            if (tileHeight < minTileHeight)
            {
                // Below the minimum: raise it there, unless a tile that tall no longer fits the column.
                if (minTileHeight * aspect > column + 0.001f)
                {
                    // This column count cannot hold even a minimum-size tile, so it is skipped
                    // rather than letting tiles overlap.
                    continue;
                }

                tileHeight = minTileHeight;
            }

            // Reached when gutters alone use up the row budget and no minimum lifts the size above
            // zero.
            if (tileHeight <= 0f)
            {
                continue;
            }

            // Can exceed the window only when the minimum raised the tile past the row budget,
            // which Overflows then reports.
            var contentHeight = rows * tileHeight + (rows - 1) * gutter;
            var plan = new GridPlan(
                columns, rows, tileHeight * aspect, tileHeight, gutter, contentHeight,
                contentHeight > height + 0.001f);

            // A taller tile wins; where sizes tie, the shorter grid does.
            if (best is { } current
                && plan.TileHeight <= current.TileHeight + 0.001f
                && (Math.Abs(plan.TileHeight - current.TileHeight) > 0.001f
                    || plan.ContentHeight >= current.ContentHeight - 0.001f))
            {
                // The candidate is dropped unless it is taller by more than the 0.001 tolerance,
                // or equally tall but shorter overall.
                continue;
            }

            best = plan;
        }

        // Nothing fits: fall back to a single column at the smallest size.
        return best ?? new GridPlan(
            1, tiles, width, Math.Max(minTileHeight, 1f), gutter,
            tiles * Math.Max(minTileHeight, 1f) + (tiles - 1) * gutter,
            tiles * Math.Max(minTileHeight, 1f) + (tiles - 1) * gutter > height + 0.001f);
    }
}
