/*
 * Collects marks to draw, in order, in a growable array; later marks sit on top of earlier ones.
 * Fill, Outline, Line and Text each turn their arguments into Mark values. Fill and Line skip
 * invisible colours, and Fill also skips empty areas. Text measures with the metrics given at
 * construction, so layout code can size text through the same sketch it draws into. Clear keeps
 * the array, which lets one sketch be refilled many times without reallocating.
 */
using System;

namespace Celeste.Mod.CelesteCharts;

/// <summary>What to draw, in what order, before anything is drawn. Adding a mark does no drawing.</summary>
internal sealed class Sketch
{
    /// <summary>
    /// Starts with room for 32 marks and doubles whenever it fills.
    /// </summary>
    private Mark[] _marks = new Mark[32];

    public Sketch(TextMetrics metrics) => Metrics = metrics;

    public TextMetrics Metrics { get; }
    public int         Count   { get; private set; }

    /// <summary>The marks, back to front.</summary>
    public ReadOnlySpan<Mark> Marks => _marks.AsSpan(0, Count);

    /// <summary>
    /// Only the count resets. Old marks stay in the array but are hidden behind Count and get
    /// overwritten by later adds.
    /// </summary>
    public void Clear() => Count = 0;

    public void Add(in Mark mark)
    {
        if (Count == _marks.Length)
            Array.Resize(ref _marks, _marks.Length * 2);

        _marks[Count++] = mark;
    }

    // Adds another sketch's marks, offset by dx, dy on the way in.
    public void Add(Sketch other, float dx = 0f, float dy = 0f)
    {
        foreach (Mark mark in other.Marks)
        {
            // Each of the other sketch's marks is added after Offset by dx, dy, in the same order,
            // so they land on top of this sketch's existing marks.
            Mark moved = mark.Offset(dx, dy);
            Add(in moved);
        }
    }

    public void Fill(Area area, Rgba colour)
    {
        if (area.IsEmpty || colour.IsInvisible)
            return;

        // A fill is stored by its corners (left, top, right, bottom) rather than by its width and
        // height.
        Mark mark = new(MarkKind.Fill, area.X, area.Y, area.Right, area.Bottom, colour, Thickness: 1f);
        Add(in mark);
    }

    public void Outline(Area area, Rgba colour, float thickness = 1f)
    {
        if (area.IsEmpty)
            return;

        // Caps the thickness at half the shorter side, so opposite edges cannot overlap. For a
        // 10×4 area with thickness 3, the cap is 2. The top and bottom strips then cover all 4
        // rows, and the side strips get height 0, so Fill drops them.
        float cap = Math.Min(thickness, Math.Min(area.Width, area.Height) / 2f);

        // The top and bottom strips span the full width, and the sides fit between them, so no
        // corner pixel is filled twice.
        Fill(new Area(area.X,       area.Y,        area.Width,  cap),               colour);
        Fill(new Area(area.X,       area.Bottom - cap, area.Width, cap),              colour);
        Fill(new Area(area.X,       area.Y + cap,  cap,         area.Height - 2 * cap), colour);
        Fill(new Area(area.Right - cap, area.Y + cap, cap, area.Height - 2 * cap),    colour);
    }

    public void Line(float x1, float y1, float x2, float y2, Rgba colour, float thickness = 1f)
    {
        if (colour.IsInvisible)
            return;

        // A line keeps its two end points in the slots a fill uses for its corners.
        Mark mark = new(MarkKind.Line, x1, y1, x2, y2, colour, thickness);
        Add(in mark);
    }

    /// <summary>The area the text covers, whether or not anything is actually drawn (an empty string covers nothing, but still has position — so it can be laid out against).</summary>
    public Area Text(string text, float x, float y, TextStyle style, float alignX = 0f, float alignY = 0f)
    {
        var width = Metrics.WidthAt(text, style.Scale);
        var height = Metrics.HeightAt(style.Scale);

        // alignX and alignY choose the point of the text that sits at (x, y): 0 for left or top,
        // 0.5 for the centre, 1 for right or bottom. Text 40 wide at x = 100 with alignX 0.5
        // starts at 80.
        var area = new Area(x - (alignX * width), y - (alignY * height), width, height);

        // Empty text is still measured and placed, but adds no mark.
        if (text.Length > 0)
        {
            Mark mark = new(
                MarkKind.Text,
                area.X,
                area.Y,
                area.Right,
                area.Bottom,
                style.Colour,
                Text: text,
                Scale: style.Scale,
                Stroke: style.Stroke,
                StrokeColour: style.StrokeColour
            );

            Add(in mark);
        }

        return area;
    }

    /// <summary>The width a piece of text would take, without drawing it.</summary>
    public float Width(string text, TextStyle style) => Metrics.WidthAt(text, style.Scale);

    /// <summary>The height a line of text takes, without drawing it.</summary>
    public float LineHeight(TextStyle style) => Metrics.HeightAt(style.Scale);
}
