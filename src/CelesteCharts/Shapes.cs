using System;

namespace Celeste.Mod.CelesteCharts;

/// <summary>
/// What kind of thing a <see cref="Mark"/> asks the overlay to draw.
/// </summary>
internal enum MarkKind
{
    /// <summary>An axis-aligned rectangle from (X1, Y1) to (X2, Y2).</summary>
    Fill,

    /// <summary>A segment from (X1, Y1) to (X2, Y2), drawn Thickness wide.</summary>
    Line,

    /// <summary>
    /// Text, placed by the mark's coordinates. Scale multiplies the renderer's own glyph
    /// size (default 1). Stroke and StrokeColour outline the glyphs on top of the fill:
    /// 0 (the default) draws the fill alone.
    /// </summary>
    Text,
}

/// <summary>
/// One thing the overlay is asked to draw, with the colour it is drawn in.
///
/// Coordinates are in game pixels with the origin in the top left.
/// </summary>
internal record struct Mark(
    MarkKind Kind, float X1, float Y1, float X2, float Y2, Rgba Colour, float Thickness = 1f, string Text = null,
    float Scale = 1f, float Stroke = 0f, Rgba StrokeColour = default)
{
    /// <summary>
    /// The axis-aligned rectangle spanned by the mark's two corners, whichever way round
    /// they were given.
    /// </summary>
    public Area Box => new(Math.Min(X1, X2), Math.Min(Y1, Y2), Math.Abs(X2 - X1), Math.Abs(Y2 - Y1));

    /// <summary>The same mark moved by <paramref name="dx"/>/<paramref name="dy"/>.</summary>
    public Mark Offset(float dx, float dy) => this with
    {
        X1 = X1 + dx,
        Y1 = Y1 + dy,
        X2 = X2 + dx,
        Y2 = Y2 + dy,
    };
}
