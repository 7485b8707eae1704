/*
 * Turns chart geometry that has already been laid out into fills, outlines, lines and text on a
 * Sketch. Callers get pixel positions from Scale<T>.At, band layouts and placed ticks, then call
 * these methods in paint order. The measuring methods (YLabelWidth, YRightWidth, SideLabelWidth,
 * LegendWidth, TooltipSize) repeat the spacing arithmetic of their drawing counterparts, so layout
 * can reserve room before anything is drawn. No state is kept between calls beyond the constants.
 * Continuous shapes such as shaded bands and dashed reference lines are split into a capped number
 * of rectangles. Tooltip text uses '\n' to separate rows and '\t' to separate columns.
 */
using System;
using System.Collections.Generic;

namespace Celeste.Mod.CelesteCharts;

internal static class Paint
{
    /// <summary>
    /// Caps the strips Band draws. The step is max(strip, span / MaxStrips), so a 20000 px span
    /// with strip 2 uses a step of about 2.44 and exactly 8192 strips.
    /// </summary>
    private const int MaxStrips = 8192;
    /// <summary>
    /// Caps the dashes per reference line. The dash length is never below length / (2 * MaxDashes).
    /// </summary>
    private const int MaxDashes = 4096;

    /// <summary>
    /// Either character switches a tooltip from single-line drawing to the row and column layout.
    /// </summary>
    private static readonly char[] TooltipBreaks = ['\n', '\t'];

    /// <summary>
    /// Returns the widest tick label in the label style, or 0 for an empty list. YRightWidth adds
    /// its gaps to this.
    /// </summary>
    public static float YLabelWidth<T>(Sketch sketch, IReadOnlyList<Tick<T>> ticks, ChartStyle style)
    {
        float widest = 0f;
        foreach (Tick<T> tick in ticks)
            widest = Math.Max(widest, sketch.Width(tick.Label, style.Label));
        return widest;
    }

    /// <summary>
    /// Draws the axis on the plot's right edge with ticks pointing outward. Labels are left-aligned
    /// and vertically centred on each tick. When text is given it replaces the label style.
    /// </summary>
    public static void YAxisRight<T>(Sketch sketch, Area plot, IReadOnlyList<PlacedTick<T>> ticks, ChartStyle style, TextStyle? text = null)
    {
        TextStyle labelStyle = text ?? style.Label;
        sketch.Fill(new Area(plot.Right, plot.Y, style.AxisThickness, plot.Height), style.Axis);
        foreach (PlacedTick<T> tick in ticks)
        {
            // A half-pixel tolerance keeps ticks that sit exactly on the plot edges after
            // rounding.
            if (tick.At < plot.Y - 0.5f || tick.At > plot.Bottom + 0.5f)
                continue;
            // The tick row is rounded so the 1 px tick lands on a whole pixel.
            sketch.Fill(new Area(plot.Right, MathF.Round(tick.At), style.TickLength, 1f), style.Axis);
            sketch.Text(tick.Label, plot.Right + style.TickLength + style.LabelGap / 2f, tick.At, labelStyle, 0f, 0.5f);
        }
    }

    public static float YRightWidth<T>(Sketch sketch, IReadOnlyList<Tick<T>> ticks, ChartStyle style) =>
        style.TickLength + style.LabelGap / 2f + YLabelWidth(sketch, ticks, style);

    /// <summary>
    /// Each label draws one square chip per colour, then its text in the first colour, so every
    /// label needs at least one colour. Hidden labels are skipped.
    /// </summary>
    public static void SideLabels(Sketch sketch, IReadOnlyList<PlacedSideLabel> labels, float x, ChartStyle style)
    {
        // Chip side is 40% of the label line height, rounded: a line height of 20 gives 8.
        float chip = SideChip(sketch, style);
        foreach (PlacedSideLabel label in labels)
        {
            if (label.Hidden)
                continue;
            float cursor = x;
            foreach (Rgba colour in label.Colours)
            {
                sketch.Fill(new Area(cursor, MathF.Round(label.At - chip / 2f), chip, chip), colour);
                cursor += chip + 3f;
            }
            TextStyle text = style.Label;
            text.Colour = label.Colours[0];
            sketch.Text(label.Text, cursor + 3f, label.At, text, 0f, 0.5f);
        }
    }

    /// <summary>
    /// Repeats SideLabels' spacing. Each chip takes its side plus 3, and a further 3 comes before
    /// the text. With chip 8, two colours and text 50 wide: 2 * 11 + 3 + 50 = 75.
    /// </summary>
    public static float SideLabelWidth(Sketch sketch, string text, int colours, ChartStyle style) =>
        colours * (SideChip(sketch, style) + 3f) + 3f + sketch.Width(text, style.Label);

    private static float SideChip(Sketch sketch, ChartStyle style) =>
        MathF.Round(sketch.LineHeight(style.Label) * 0.4f);

    /// <summary>
    /// Draws a full-width grid line and a right-aligned label, LabelGap left of the plot, for each
    /// visible tick. The axis is filled last so it covers the grid lines' left ends.
    /// </summary>
    public static void YAxis<T>(Sketch sketch, Area plot, IReadOnlyList<PlacedTick<T>> ticks, ChartStyle style)
    {
        foreach (PlacedTick<T> tick in ticks)
        {
            if (tick.At < plot.Y - 0.5f || tick.At > plot.Bottom + 0.5f)
                continue;
            sketch.Fill(new Area(plot.X, MathF.Round(tick.At), plot.Width, 1f), style.Grid);
            sketch.Text(tick.Label, plot.X - style.LabelGap, tick.At, style.Label, 1f, 0.5f);
        }
        // The axis grows leftward so its rightmost column is plot.X. A thickness of 3 starts at
        // plot.X - 2.
        sketch.Fill(new Area(plot.X - (style.AxisThickness - 1f), plot.Y, style.AxisThickness, plot.Height), style.Axis);
    }

    /// <summary>
    /// Labels hang below top, moved down by the tick length and half the label gap. Thin and
    /// Shorten draw one row, every stride-th label. Stagger may use two alternating rows.
    /// </summary>
    public static void BandLabels<TBands>(Sketch sketch, TBands bands, IReadOnlyList<string> labels, float top, ChartStyle style, LabelFit fit = LabelFit.Thin)
        where TBands : IBandLayout
    {
        top += style.TickLength + style.LabelGap / 2f;
        // Labels or bands beyond the shorter of the two lists are ignored.
        int count = Math.Min(bands.Count, labels.Count);
        string[] texts = new string[count];
        float[] centres = new float[count];
        float[] widths = new float[count];
        for (int i = 0; i < count; i++)
        {
            // Bands whose bar has no width get empty text. Shorten cuts each label with
            // TextFit.Truncate to the band width minus LabelSpacing.
            texts[i] = bands.BarWidthOf(i) <= 0f
                ? ""
                : fit == LabelFit.Shorten
                    ? TextFit.Truncate(labels[i], bands.WidthOf(i) - style.LabelSpacing, s => sketch.Width(s, style.Label), "")
                    : labels[i];
            centres[i] = bands.Centre(i);
            widths[i] = sketch.Width(texts[i], style.Label);
        }
        // The stride from TextFit.Stride is the step for the single-row loop below, so only every
        // stride-th label is drawn.
        int stride = TextFit.Stride(centres, widths, style.LabelSpacing);
        // Staggering is used only when one row would drop labels (stride > 1) and both the
        // even-indexed and the odd-indexed labels fit apart on their own rows. Otherwise the code
        // falls back to the strided single row.
        if (fit == LabelFit.Stagger && stride > 1 && RowFits(centres, widths, 0, style) && RowFits(centres, widths, 1, style))
        {
            float second = top + sketch.LineHeight(style.Label);
            for (int i = 0; i < count; i++)
                sketch.Text(texts[i], centres[i], i % 2 == 0 ? top : second, style.Label, 0.5f, 0f);
            return;
        }
        for (int i = 0; i < count; i += stride)
            sketch.Text(texts[i], centres[i], top, style.Label, 0.5f, 0f);
    }

    /// <summary>
    /// Walks every other label from first, checking that the gap from the previous label's right
    /// edge to this one's left edge is at least LabelSpacing. Centres 0 and 40 with widths 30 give
    /// 25 - 15 = 10.
    /// </summary>
    private static bool RowFits(float[] centres, float[] widths, int first, ChartStyle style)
    {
        for (int i = first + 2; i < centres.Length; i += 2)
        {
            if (centres[i] - widths[i] / 2f - (centres[i - 2] + widths[i - 2] / 2f) < style.LabelSpacing)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Each bar spans from the baseline's pixel to its value's pixel. Bar handles bars pointing
    /// either way from the baseline.
    /// </summary>
    public static void Bars<T, TBands>(Sketch sketch, TBands bands, Scale<T> y, IReadOnlyList<T> values, T baseline, Rgba colour)
        where TBands : IBandLayout
    {
        float baseAt = y.At(baseline);
        for (int i = 0; i < Math.Min(bands.Count, values.Count); i++)
            sketch.Fill(Bar(bands, i, baseAt, y.At(values[i])), colour);
    }

    /// <summary>
    /// A label is centred on its bar and sits just beyond the bar's end. The space it is allowed is
    /// the whole band width, not the bar width.
    /// </summary>
    public static void BarValues<T, TBands>(Sketch sketch, TBands bands, Scale<T> y, IReadOnlyList<T> values, T baseline, IReadOnlyList<string> labels, TextStyle text, float gap = 3f, float shrinkTo = 1f)
        where TBands : IBandLayout
    {
        float baseAt = y.At(baseline);
        for (int i = 0; i < Math.Min(bands.Count, Math.Min(values.Count, labels.Count)); i++)
        {
            if (bands.BarWidthOf(i) <= 0f)
                continue;
            // end > baseAt means the bar grows down the screen from the baseline, so the label
            // goes below its end; otherwise it goes above.
            float end = y.At(values[i]);
            BarValue(sketch, bands.BarStart(i) + bands.BarWidthOf(i) / 2f, end, end > baseAt, bands.WidthOf(i), labels[i], text, gap, shrinkTo);
        }
    }

    /// <summary>
    /// Splits each band into one sub-band per series with Bands.Within and labels every sub-bar
    /// like BarValues.
    /// </summary>
    public static void GroupedBarValues<T, TBands>(Sketch sketch, TBands bands, Scale<T> y, IReadOnlyList<IReadOnlyList<T>> series, T baseline, IReadOnlyList<IReadOnlyList<string>> labels, TextStyle text, float innerFill = 0.9f, float gap = 3f, float shrinkTo = 1f)
        where TBands : IBandLayout
    {
        float baseAt = y.At(baseline);
        for (int band = 0; band < bands.Count; band++)
        {
            if (bands.BarWidthOf(band) <= 0f)
                continue;
            Bands inner = Bands.Within(bands, band, series.Count, innerFill);
            for (int s = 0; s < Math.Min(series.Count, labels.Count); s++)
            {
                // Series or label lists shorter than the band count skip the missing bands.
                if (band >= series[s].Count || band >= labels[s].Count)
                    continue;
                float end = y.At(series[s][band]);
                BarValue(sketch, inner.BarStart(s) + inner.BarWidthOf(s) / 2f, end, end > baseAt, inner.WidthOf(s), labels[s][band], text, gap, shrinkTo);
            }
        }
    }

    /// <summary>
    /// Empty labels draw nothing. A label wider than room is scaled down to fit, and dropped if
    /// that scale falls under shrinkTo times the original. Width 40 in room 30 needs 0.75: shrinkTo
    /// 0.7 allows it, 0.8 drops it. The default of 1 drops any label that does not fit.
    /// </summary>
    private static void BarValue(Sketch sketch, float centre, float end, bool below, float room, string label, TextStyle text, float gap, float shrinkTo)
    {
        if (label.Length == 0)
            return;
        float width = sketch.Width(label, text);
        if (width > room)
        {
            float scale = text.Scale * room / width;
            if (scale < text.Scale * Math.Clamp(shrinkTo, 0f, 1f) || scale <= 0f)
                return;
            text.Scale = scale;
        }
        // Vertical alignment 0 hangs the text below the point and 1 rests it above, so the text
        // always points away from the bar.
        sketch.Text(label, centre, below ? end + gap : end - gap, text, 0.5f, below ? 0f : 1f);
    }

    /// <summary>
    /// Colours cycle by series index, so an empty colours list makes the modulo throw. Series
    /// shorter than the band count leave gaps.
    /// </summary>
    public static void GroupedBars<T, TBands>(Sketch sketch, TBands bands, Scale<T> y, IReadOnlyList<IReadOnlyList<T>> series, T baseline, IReadOnlyList<Rgba> colours, float innerFill = 0.9f)
        where TBands : IBandLayout
    {
        float baseAt = y.At(baseline);
        for (int band = 0; band < bands.Count; band++)
        {
            Bands inner = Bands.Within(bands, band, series.Count, innerFill);
            for (int s = 0; s < series.Count; s++)
            {
                if (band < series[s].Count)
                    sketch.Fill(Bar(inner, s, baseAt, y.At(series[s][band])), colours[s % colours.Count]);
            }
        }
    }

    /// <summary>
    /// Shades between two polylines with vertical strips. Both need at least two points with
    /// ascending x. The shaded range is the overlap of both lines and of the visible window,
    /// rounded to pixels.
    /// </summary>
    public static void Band(Sketch sketch, LinePoints lower, LinePoints upper, Rgba colour, float strip = 2f, float visibleFrom = float.NegativeInfinity, float visibleTo = float.PositiveInfinity)
    {
        if (lower.Count < 2 || upper.Count < 2 || !lower.Ascending || !upper.Ascending)
            return;
        // The negated test also catches NaN, replacing any strip that is not positive with 2.
        if (!(strip > 0f))
            strip = 2f;
        float start = MathF.Round(Math.Max(Math.Max(lower.X[0], upper.X[0]), visibleFrom));
        float end = MathF.Round(Math.Min(Math.Min(lower.X[^1], upper.X[^1]), visibleTo));
        if (!(end > start))
            return;
        double span = (double)end - start;
        // Widens strips past MaxStrips when needed. A span of 1000 with strip 2 keeps step 2 and
        // 500 strips.
        double step = Math.Max(strip, span / MaxStrips);
        int count = (int)Math.Ceiling(span / step);
        for (int i = 0; i < count; i++)
        {
            float x = (float)(start + i * step);
            // The last strip ends exactly at end, so accumulated step error leaves no gap and no
            // overhang.
            float width = (i == count - 1 ? end : (float)(start + (i + 1) * step)) - x;
            float middle = x + width / 2f;
            // Both heights are sampled at the strip's middle, and Min/Abs let either line be the
            // upper one.
            float low = HeightAt(lower, middle);
            float high = HeightAt(upper, middle);
            sketch.Fill(new Area(x, MathF.Round(Math.Min(low, high)), width, MathF.Round(Math.Abs(high - low))), colour);
        }
    }

    /// <summary>
    /// Interpolates linearly within the segment from LastAtOrBefore, clamped to a valid segment
    /// start. t is clamped, so x outside the line holds the end value, and a zero-length segment
    /// returns its left y. Points (0,10) and (10,30) give 20 at x = 5.
    /// </summary>
    private static float HeightAt(LinePoints line, float x)
    {
        int index = Math.Clamp(line.LastAtOrBefore(x), 0, line.Count - 2);
        float span = line.X[index + 1] - line.X[index];
        float t = span <= 0f ? 0f : Math.Clamp((x - line.X[index]) / span, 0f, 1f);
        return line.Y[index] + (line.Y[index + 1] - line.Y[index]) * t;
    }

    /// <summary>
    /// Top is the smaller of from and to and height their distance, so a bar grows either way.
    /// </summary>
    public static Area Bar<TBands>(TBands bands, int index, float from, float to) where TBands : IBandLayout =>
        new Area(bands.BarStart(index), Math.Min(from, to), bands.BarWidthOf(index), Math.Abs(to - from));

    /// <summary>
    /// The marks are pixel rows with High above Low. Drawn in order: whisker line, 2 px caps half
    /// the bar wide, a filled and outlined Q3..Q1 box, a 3 px median bar over it, then 6 px outlier
    /// squares. Nothing is drawn for an empty mark set or a zero-width bar.
    /// </summary>
    public static void Box<TBands>(Sketch sketch, TBands bands, int index, BoxMarks marks, ChartStyle style) where TBands : IBandLayout
    {
        float start = bands.BarStart(index);
        float width = bands.BarWidthOf(index);
        float centre = MathF.Round(bands.Centre(index));
        if (width <= 0f || marks.IsEmpty)
            return;
        float capStart = MathF.Round(centre - width / 4f);
        float capWidth = MathF.Round(width / 2f);
        sketch.Fill(new Area(centre, marks.High, 1f, marks.Low - marks.High), style.Data);
        sketch.Fill(new Area(capStart, marks.High, capWidth, 2f), style.Data);
        // The low cap starts one pixel above Low, so it straddles the whisker's lower end.
        sketch.Fill(new Area(capStart, marks.Low - 1f, capWidth, 2f), style.Data);
        Area box = new Area(start, marks.Q3, width, marks.Q1 - marks.Q3);
        sketch.Fill(box, style.BoxFill);
        sketch.Outline(box, style.Data, 1f);
        sketch.Fill(new Area(start, marks.Median - 1f, width, 3f), style.Median);
        foreach (float outlier in marks.Outliers)
            sketch.Fill(new Area(centre - 3f, outlier - 3f, 6f, 6f), style.Outlier);
    }

    /// <summary>
    /// Only segments whose end point JoinsPrevious are drawn, so breaks in the data leave gaps.
    /// Horizontal and vertical segments become rectangles padded by half the thickness and rounded
    /// to pixels; slanted ones go through sketch.Line.
    /// </summary>
    public static void Line(Sketch sketch, LinePoints line, Rgba colour, float thickness)
    {
        for (int i = 1; i < line.Count; i++)
        {
            if (!line.JoinsPrevious(i))
                continue;
            float x1 = line.X[i - 1];
            float y1 = line.Y[i - 1];
            float x2 = line.X[i];
            float y2 = line.Y[i];
            if (y1 == y2 || x1 == x2)
            {
                float half = thickness / 2f;
                sketch.Fill(new Area(
                    MathF.Round(Math.Min(x1, x2) - half),
                    MathF.Round(Math.Min(y1, y2) - half),
                    MathF.Round(Math.Abs(x2 - x1) + thickness),
                    MathF.Round(Math.Abs(y2 - y1) + thickness)), colour);
            }
            else
            {
                sketch.Line(x1, y1, x2, y2, colour, thickness);
            }
        }
    }

    /// <summary>
    /// Centres a square of side size on the point, with only its corner rounded.
    /// </summary>
    public static void Point(Sketch sketch, float x, float y, Rgba colour, float size) =>
        sketch.Fill(new Area(MathF.Round(x - size / 2f), MathF.Round(y - size / 2f), size, size), colour);

    /// <summary>
    /// Values whose rounded row falls outside the plot draw nothing. When hot, the line is solid
    /// and one pixel thicker, with a 4x10 tab left of the plot; otherwise it is dashed.
    /// </summary>
    public static void ReferenceY<T>(Sketch sketch, Area plot, Scale<T> y, T value, string label, ChartStyle style, bool hot = false)
    {
        float at = MathF.Round(y.At(value));
        if (at < plot.Y || at > plot.Bottom)
            return;
        if (hot)
        {
            (float offset, float thickness) = ReferenceSpan(style, hot);
            sketch.Fill(new Area(plot.X, at - offset, plot.Width, thickness), style.Reference);
            sketch.Fill(new Area(plot.X - 4f, at - 5f, 4f, 10f), style.Reference);
        }
        else
        {
            Dashes(sketch, plot.X, plot.Right, at, true, style);
        }
        // The label's bottom sits 2 px above the line, using the non-hot offset so it does not
        // move when the line turns hot.
        ReferenceLabel(sketch, label, plot.Right - style.LabelGap / 2f, at - 2f - ReferenceSpan(style, false).Offset, style, 1f, 1f, plot.X, plot.Right);
    }

    /// <summary>
    /// Empty labels draw nothing. Behind the text goes a tooltip-coloured back, padded 2 px left, 3
    /// px right and 1 px below, clipped horizontally to [low, high] and skipped once clipping
    /// leaves no width.
    /// </summary>
    private static void ReferenceLabel(Sketch sketch, string label, float x, float y, ChartStyle style, float alignX, float alignY, float low, float high)
    {
        if (label.Length == 0)
            return;
        TextStyle text = style.Label;
        text.Colour = style.Reference;
        float width = sketch.Width(label, text);
        float height = sketch.LineHeight(text);
        // With x 100, right alignment and width 40, the back starts at floor(60) - 2 = 58, unless
        // low is larger.
        float left = Math.Max(low, MathF.Floor(x - alignX * width) - 2f);
        float right = Math.Min(high, MathF.Floor(x - alignX * width) + MathF.Ceiling(width) + 3f);
        if (right > left)
            sketch.Fill(new Area(left, MathF.Floor(y - alignY * height), right - left, MathF.Ceiling(height) + 1f), style.TooltipBack);
        sketch.Text(label, x, y, text, alignX, alignY);
    }

    /// <summary>
    /// Maps the value to a pixel column and hands it to ReferenceAt.
    /// </summary>
    public static void ReferenceX<T>(Sketch sketch, Area plot, Scale<T> x, T value, string label, ChartStyle style, bool hot = false) =>
        ReferenceAt(sketch, plot, x.At(value), label, style, hot);

    /// <summary>
    /// The label goes at the plot's top, right of the line when it fits before plot.Right,
    /// otherwise left of it and right-aligned.
    /// </summary>
    public static void ReferenceAt(Sketch sketch, Area plot, float x, string label, ChartStyle style, bool hot = false)
    {
        float at = MathF.Round(x);
        if (at < plot.X || at > plot.Right)
            return;
        ReferenceDown(sketch, plot, at, style, hot);
        TextStyle text = style.Label;
        text.Colour = style.Reference;
        bool fitsRight = at + style.LabelGap / 2f + sketch.Width(label, text) <= plot.Right;
        (float offset, float thickness) = ReferenceSpan(style, true);
        ReferenceLabel(sketch, label,
            fitsRight ? at + style.LabelGap / 2f : at - style.LabelGap / 2f,
            plot.Y, style,
            fitsRight ? 0f : 1f, 0f,
            fitsRight ? at - offset + thickness : plot.X,
            fitsRight ? plot.Right : at - offset);
    }

    /// <summary>
    /// When hot, the line is solid with a 10x4 tab under the plot's bottom; otherwise it is dashed
    /// over the plot height.
    /// </summary>
    private static void ReferenceDown(Sketch sketch, Area plot, float at, ChartStyle style, bool hot)
    {
        if (hot)
        {
            (float offset, float thickness) = ReferenceSpan(style, hot);
            sketch.Fill(new Area(at - offset, plot.Y, thickness, plot.Height), style.Reference);
            sketch.Fill(new Area(at - 5f, plot.Bottom, 10f, 4f), style.Reference);
            return;
        }
        Dashes(sketch, plot.Y, plot.Bottom, at, false, style);
    }

    /// <summary>
    /// Thickness is rounded to at least 1, plus 1 when hot, and the offset centres it. Thickness
    /// 1.4 gives (0, 1); hot gives (1, 2).
    /// </summary>
    private static (float Offset, float Thickness) ReferenceSpan(ChartStyle style, bool hot)
    {
        float thickness = MathF.Max(1f, MathF.Round(style.ReferenceThickness)) + (hot ? 1f : 0f);
        return (MathF.Floor(thickness / 2f), thickness);
    }

    /// <summary>
    /// Dashes and gaps are equal in length, and the last dash is cut at to. Lengths that are not
    /// positive, or are infinite, draw nothing. A Dash of 0 or less draws one solid piece.
    /// </summary>
    private static void Dashes(Sketch sketch, float from, float to, float at, bool horizontal, ChartStyle style)
    {
        (float offset, float thickness) = ReferenceSpan(style, false);
        float length = to - from;
        if (!(length > 0f) || float.IsInfinity(length))
            return;
        // Dash 4 on a 10000 px line rises to 10000 / 8192 ≈ 1.22 only if that were larger. Here 4
        // is kept, giving about 1250 dashes.
        float dash = Math.Max(style.Dash > 0f ? style.Dash : length, length / (2f * MaxDashes));
        for (float position = from; position < to; position += 2f * dash)
        {
            float piece = Math.Min(dash, to - position);
            sketch.Fill(horizontal
                ? new Area(position, at - offset, piece, thickness)
                : new Area(at - offset, position, thickness, piece), style.Reference);
        }
    }

    /// <summary>
    /// Draws nothing unless the view scrolls. The thumb's position and length are rounded only
    /// along the scroll direction and coloured by hover.
    /// </summary>
    public static void Scrollbar(Sketch sketch, ScrollView view, ChartStyle style)
    {
        if (!view.Scrolls)
            return;
        sketch.Fill(view.Track, style.Grid);
        Area thumb = view.Thumb;
        Area snapped = view.Horizontal
            ? new Area(MathF.Round(thumb.X), thumb.Y, MathF.Round(thumb.Width), thumb.Height)
            : new Area(thumb.X, MathF.Round(thumb.Y), thumb.Width, MathF.Round(thumb.Height));
        sketch.Fill(snapped, view.ThumbHot ? style.Hovered : style.Axis);
    }

    /// <summary>
    /// Lays entries left to right from (x, y): a swatch half the line height, vertically centred,
    /// then the name. Entries are 3 * LabelGap apart, and each advance uses the Right of the drawn
    /// text. Returns the area covered. Colours cycle and must not be empty.
    /// </summary>
    public static Area Legend(Sketch sketch, float x, float y, IReadOnlyList<string> names, IReadOnlyList<Rgba> colours, ChartStyle style)
    {
        float lineHeight = sketch.LineHeight(style.Label);
        float swatch = MathF.Round(lineHeight * 0.5f);
        float cursor = x;
        for (int i = 0; i < names.Count; i++)
        {
            if (i > 0)
                cursor += 3f * style.LabelGap;
            sketch.Fill(new Area(cursor, MathF.Round(y + (lineHeight - swatch) / 2f), swatch, swatch), colours[i % colours.Count]);
            cursor += swatch + style.LabelGap / 2f;
            cursor = sketch.Text(names[i], cursor, y, style.Label, 0f, 0f).Right;
        }
        return new Area(x, y, cursor - x, lineHeight);
    }

    /// <summary>
    /// Repeats Legend's spacing without drawing, so callers can place or centre the legend first.
    /// </summary>
    public static float LegendWidth(Sketch sketch, IReadOnlyList<string> names, ChartStyle style)
    {
        float swatch = MathF.Round(sketch.LineHeight(style.Label) * 0.5f);
        float width = 0f;
        for (int i = 0; i < names.Count; i++)
            width += (i > 0 ? 3f * style.LabelGap : 0f) + swatch + style.LabelGap / 2f + sketch.Width(names[i], style.Label);
        return width;
    }

    /// <summary>
    /// The box's anchor is moved by alignX/alignY fractions of its size, then clamped inside
    /// within. A box larger than within is pinned to within's left or top. Text with breaks is
    /// sized by TooltipSize and drawn unpinned by TooltipBox. Returns the area used.
    /// </summary>
    public static Area Tooltip(Sketch sketch, string text, float x, float y, Area within, ChartStyle style, float alignX = 0f, float alignY = 0f)
    {
        if (text.IndexOfAny(TooltipBreaks) >= 0)
        {
            (float boxWidth, float boxHeight) = TooltipSize(sketch, text, style);
            // With within spanning 0..300, width 100 and x 250 at alignX 0, the left edge clamps
            // to 200.
            Area box = new Area(
                Math.Clamp(x - alignX * boxWidth, within.X, Math.Max(within.X, within.Right - boxWidth)),
                Math.Clamp(y - alignY * boxHeight, within.Y, Math.Max(within.Y, within.Bottom - boxHeight)),
                boxWidth, boxHeight);
            TooltipBox(sketch, text, box, style, false);
            return box;
        }
        float padX = style.TooltipPadX;
        float width = sketch.Width(text, style.Tooltip) + 2f * padX;
        float height = sketch.LineHeight(style.Tooltip) + 2f * style.TooltipPadY;
        float left = Math.Clamp(x - alignX * width, within.X, Math.Max(within.X, within.Right - width));
        float top = Math.Clamp(y - alignY * height, within.Y, Math.Max(within.Y, within.Bottom - height));
        Area area = new Area(left, top, width, height);
        sketch.Fill(area, style.TooltipBack);
        sketch.Text(text, left + padX, top + style.TooltipPadY, style.Tooltip, 0f, 0f);
        return area;
    }

    /// <summary>
    /// Builds a flat lower line at baseline sharing the line's x values and shades between it and
    /// the line with Band.
    /// </summary>
    public static void AreaUnder(Sketch sketch, LinePoints line, float baseline, Rgba colour, float strip = 2f, float visibleFrom = float.NegativeInfinity, float visibleTo = float.PositiveInfinity)
    {
        if (line.Count < 2)
            return;
        float[] floor = new float[line.Count];
        Array.Fill(floor, baseline);
        Band(sketch, new LinePoints(line.X, floor, null), line, colour, strip, visibleFrom, visibleTo);
    }

    /// <summary>
    /// The scale maps min to the area's bottom and max to its top, and the bars rise from the
    /// bottom. The bands are returned so the caller can reuse the bar positions.
    /// </summary>
    public static Bands SparkBars<T>(Sketch sketch, Area area, IValueKind<T> kind, IReadOnlyList<T> values, T min, T max, Rgba colour)
    {
        Scale<T> scale = new Scale<T>(kind, min, max, area.Bottom, area.Y);
        Bands bands = new Bands(values.Count, area.X, area.Width, 0.7f, true, 0f);
        for (int i = 0; i < values.Count; i++)
            sketch.Fill(Bar(bands, i, area.Bottom, scale.At(values[i])), colour);
        return bands;
    }

    /// <summary>
    /// Each hidden band becomes a full-height stub inset 1 px, Stub - 2 wide but at least 1, at 35%
    /// of the hovered colour when it is hot and of the axis colour otherwise.
    /// </summary>
    public static void HiddenStubs(Sketch sketch, HideableBands bands, Area plot, int hot, ChartStyle style)
    {
        for (int i = 0; i < bands.Count; i++)
        {
            if (!bands.IsHidden(i))
                continue;
            Area stub = new Area(MathF.Round(bands.BandStart(i)) + 1f, plot.Y, Math.Max(1f, bands.Stub - 2f), plot.Height);
            sketch.Fill(stub, i == hot ? style.Hovered.Times(0.35f) : style.Axis.Times(0.35f));
        }
    }

    public static void HideStrips(Sketch sketch, HideableBands bands, float top, float height, int hot, ChartStyle style, float maxWidth = 60f, float from = float.NegativeInfinity, float to = float.PositiveInfinity)
    {
        for (int i = 0; i < bands.Count; i++)
        {
            bool isHot = i == hot;
            // Strength is 0.35 for hidden and hot, 0.15 for hidden, 0.25 for visible and hot, and
            // 0 (skipped) for visible and not hot.
            float strength = bands.IsHidden(i) ? (isHot ? 0.35f : 0.15f) : (isHot ? 0.25f : 0f);
            if (strength <= 0f)
                continue;
            (float x, float width) = bands.StripOf(i, maxWidth);
            // Strips not wholly inside [from, to] are skipped rather than clipped.
            if (x < from || x + width > to)
                continue;
            sketch.Fill(new Area(x, top, width, height), style.Hovered.Times(strength));
        }
    }

    /// <summary>
    /// The first pass draws captions, sliders and button fills with labels. The second draws
    /// outlines, so neighbouring fills never cover a border. Runs of joined buttons share one
    /// outline split by 1 px dividers.
    /// </summary>
    public static void ButtonBar(Sketch sketch, ButtonBar bar, ChartStyle style)
    {
        for (int i = 0; i < bar.Count; i++)
        {
            Area area = bar.AreaOf(i);
            if (bar.IsCaption(i))
            {
                TextStyle caption = style.Label;
                caption.Colour = style.CaptionText;
                sketch.Text(bar.LabelOf(i), area.X, area.Y + area.Height / 2f, caption, 0f, 0.5f);
            }
            else if (bar.IsSlider(i))
            {
                Slider(sketch, bar, i, style);
            }
            else
            {
                bool on = bar.IsOn(i);
                bool hovered = bar.IsHovered(i);
                // A button's own colour counts only while it is enabled.
                Rgba? own = bar.IsEnabled(i) ? bar.ColourOf(i) : null;
                Rgba hotColour = own ?? style.Hovered;
                Rgba onColour = own ?? style.Data;
                // Fill priority is pressed, then on, then hovered, then the plain tooltip back. An
                // own colour is mixed stronger than the hovered default.
                sketch.Fill(area, bar.IsPressed(i)
                    ? hotColour.Times(own.HasValue ? 0.7f : 0.35f)
                    : on
                        ? onColour.Times(0.6f)
                        : hovered
                            ? hotColour.Times(own.HasValue ? 0.5f : 0.15f)
                            : style.TooltipBack);
                // Disabled text is dimmed axis colour, on or hovered text uses ActiveText, and
                // anything else uses the own colour or the label colour.
                Rgba ink = !bar.IsEnabled(i)
                    ? style.Axis.Times(0.6f)
                    : on || hovered
                        ? style.ActiveText
                        : own ?? style.Label.Colour;
                TextStyle text = style.Label;
                text.Colour = ink;
                sketch.Text(bar.LabelOf(i), area.X + area.Width / 2f, area.Y + area.Height / 2f, text, 0.5f, 0.5f);
            }
        }
        for (int i = 0; i < bar.Count; i++)
        {
            Area area = bar.AreaOf(i);
            if (bar.IsCaption(i) || bar.IsSlider(i))
                continue;
            // A joined button only gets a divider at its left edge, since the outline belongs to
            // the first button of its run.
            if (bar.JoinsPrevious(i))
            {
                sketch.Fill(new Area(area.X, area.Y, 1f, area.Height), style.Axis);
                continue;
            }
            int last = i;
            bool hovered = bar.IsHovered(i);
            // Extends the run across every following joined button; the run counts as hovered if
            // any member is.
            while (last + 1 < bar.Count && bar.JoinsPrevious(last + 1))
                hovered |= bar.IsHovered(++last);
            // Only a lone button outlines in its own colour; runs use hovered or axis colour.
            Rgba? own = last == i && bar.IsEnabled(i) ? bar.ColourOf(i) : null;
            Area group = new Area(area.X, area.Y, bar.AreaOf(last).Right - area.X, area.Height);
            sketch.Outline(group, own ?? (hovered ? style.Hovered : style.Axis), 1f);
        }
    }

    /// <summary>
    /// The knob travels area.Width - knobWidth, so fraction 1 sits flush right: width 100, knob 10
    /// and fraction 0.5 give knobX = X + 45. The track left of the knob centre is filled in dimmed
    /// data colour and the rest in axis colour. The knob is inset 3 px top and bottom.
    /// </summary>
    private static void Slider(Sketch sketch, ButtonBar bar, int index, ChartStyle style)
    {
        Area area = bar.AreaOf(index);
        bool enabled = bar.IsEnabled(index);
        bool hot = enabled && (bar.IsHovered(index) || bar.IsDragging(index));
        float knobWidth = bar.SliderKnobWidth;
        float knobX = area.X + bar.SliderFraction(index) * (area.Width - knobWidth);
        float knobCentre = knobX + knobWidth / 2f;
        float middle = area.Y + area.Height / 2f;
        Rgba disabled = style.Axis.Times(0.6f);
        sketch.Fill(new Area(area.X, middle - 1f, knobCentre - area.X, 2f), enabled ? style.Data.Times(0.6f) : disabled);
        sketch.Fill(new Area(knobCentre, middle - 1f, area.Right - knobCentre, 2f), enabled ? style.Axis : disabled);
        sketch.Fill(new Area(knobX, area.Y + 3f, knobWidth, area.Height - 6f), !enabled ? disabled : hot ? style.Hovered : style.Label.Colour);
    }

    /// <summary>
    /// The card's size comes from the caller, and no text is clipped. between is added only after
    /// the title, and body lines follow at body line height.
    /// </summary>
    public static void HintCard(Sketch sketch, Area card, string title, IReadOnlyList<string> lines, TextStyle titleStyle, TextStyle bodyStyle, float pad, float between, ChartStyle style)
    {
        sketch.Fill(card, style.TooltipBack);
        sketch.Outline(card, style.Axis, 1f);
        float x = card.X + pad;
        float y = card.Y + pad;
        sketch.Text(title, x, y, titleStyle, 0f, 0f);
        y += sketch.LineHeight(titleStyle) + between;
        for (int i = 0; i < lines.Count; i++)
        {
            sketch.Text(lines[i], x, y, bodyStyle, 0f, 0f);
            y += sketch.LineHeight(bodyStyle);
        }
    }

    /// <summary>
    /// Width is the single line rounded up, or for broken text the wider of the columns and the
    /// plain lines, plus padding on both sides. Each row's height is rounded up: 3 lines at 12.4
    /// give 39 plus padding.
    /// </summary>
    public static (float Width, float Height) TooltipSize(Sketch sketch, string text, ChartStyle style)
    {
        float padX = 2f * style.TooltipPadX;
        float padY = 2f * style.TooltipPadY;
        float lineHeight = MathF.Ceiling(sketch.LineHeight(style.Tooltip));
        if (text.IndexOfAny(TooltipBreaks) < 0)
            return (MathF.Ceiling(sketch.Width(text, style.Tooltip)) + padX, lineHeight + padY);
        string[] lines = text.Split('\n');
        return (MathF.Ceiling(TooltipColumns(sketch, lines, style, null)) + padX, lineHeight * lines.Length + padY);
    }

    /// <summary>
    /// Pinned boxes get an outline in tooltip text colour at 60%. Lines without tabs are placed by
    /// TooltipAlign across the inner width. In tab lines the first cell is left-aligned and later
    /// cells are right-aligned to their column's right edge.
    /// </summary>
    public static void TooltipBox(Sketch sketch, string text, Area area, ChartStyle style, bool pinned = false)
    {
        sketch.Fill(area, style.TooltipBack);
        if (pinned)
            sketch.Outline(area, style.Tooltip.Colour.Times(0.6f), 1f);
        float left = area.X + style.TooltipPadX;
        float top = area.Y + style.TooltipPadY;
        if (text.IndexOfAny(TooltipBreaks) < 0)
        {
            sketch.Text(text, left, top, style.Tooltip, 0f, 0f);
            return;
        }
        string[] lines = text.Split('\n');
        float lineHeight = MathF.Ceiling(sketch.LineHeight(style.Tooltip));
        float inner = area.Width - 2f * style.TooltipPadX;
        // The array is sized to the most cells in any line and filled in place by TooltipColumns.
        float[] columns = new float[TooltipColumnCount(lines)];
        TooltipColumns(sketch, lines, style, columns);
        for (int row = 0; row < lines.Length; row++)
        {
            float y = top + row * lineHeight;
            if (lines[row].IndexOf('\t') < 0)
            {
                sketch.Text(lines[row], left + style.TooltipAlign * inner, y, style.Tooltip, style.TooltipAlign, 0f);
                continue;
            }
            string[] cells = lines[row].Split('\t');
            float x = left;
            for (int column = 0; column < cells.Length; column++)
            {
                // The last column ends at the inner right edge, so it hugs the box's right side
                // even when a plain line made the box wider.
                float right = column == columns.Length - 1 ? left + inner : x + columns[column];
                if (column == 0)
                    sketch.Text(cells[column], x, y, style.Tooltip, 0f, 0f);
                else
                    sketch.Text(cells[column], right, y, style.Tooltip, 1f, 0f);
                x += columns[column] + style.TooltipColumnGap;
            }
        }
    }

    /// <summary>
    /// Columns per line are the tab count plus one; the result is the largest, and at least 1.
    /// </summary>
    private static int TooltipColumnCount(string[] lines)
    {
        int most = 1;
        foreach (string line in lines)
        {
            int count = 1;
            foreach (char character in line)
            {
                if (character == '\t')
                    count++;
            }
            most = Math.Max(most, count);
        }
        return most;
    }

    /// <summary>
    /// Each column takes its widest cell, and lines without tabs only raise plainWidest. Gaps are
    /// added between columns up to the last one with width, so widths 40, 0, 30 give 70 + 2 gaps.
    /// Returns the larger of that total and the widest plain line.
    /// </summary>
    private static float TooltipColumns(Sketch sketch, string[] lines, ChartStyle style, float[] columns)
    {
        // Widths accumulate with Math.Max, so a passed array should start zeroed and hold at least
        // TooltipColumnCount(lines) entries.
        columns ??= new float[TooltipColumnCount(lines)];
        float plainWidest = 0f;
        foreach (string line in lines)
        {
            if (line.IndexOf('\t') < 0)
            {
                plainWidest = Math.Max(plainWidest, sketch.Width(line, style.Tooltip));
                continue;
            }
            string[] cells = line.Split('\t');
            for (int i = 0; i < cells.Length; i++)
                columns[i] = Math.Max(columns[i], sketch.Width(cells[i], style.Tooltip));
        }
        float total = 0f;
        int used = 0;
        for (int i = 0; i < columns.Length; i++)
        {
            total += columns[i];
            if (columns[i] > 0f)
                used = i + 1;
        }
        if (used > 1)
            total += (used - 1) * style.TooltipColumnGap;
        return Math.Max(total, plainWidest);
    }
}
