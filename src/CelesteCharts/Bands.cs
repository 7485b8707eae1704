/*
 * Splits an axis into Count bands of equal width, each with a bar centred in it. The constructor
 * works out the start, the band width and the bar width once. The position methods then do simple
 * arithmetic on those values, and IndexAt reverses it. With whole pixels, the width is floored,
 * the bar is sized by BandSnap, and the spare length is split evenly on both sides of the bands.
 */
using System;

namespace Celeste.Mod.CelesteCharts;

/// <summary>An axis divided into a number of same-width bands, each with a bar centred in it.</summary>
internal readonly struct Bands : IBandLayout
{
    public int Count { get; }

    /// <summary>Where the first band starts.</summary>
    public float Start { get; }

    /// <summary>How wide every band is.</summary>
    public float Width { get; }

    public float BarWidth { get; }

    public float ContentLength => Count * Width;

    public bool WholePixels { get; }

    /// <param name="wholePixels">Round the width down and centre the bands on a whole pixel, for pixel art.</param>
    /// <param name="minWidth">A floor on the width, even if the bands then overrun the length.</param>
    public Bands(int count, float start, float length, float fill = 0.7f, bool wholePixels = false, float minWidth = 0f)
    {
        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count), count, "a band count cannot be negative");

        if (fill is not (> 0f and <= 1f))
            throw new ArgumentOutOfRangeException(nameof(fill), fill, "fill must be in (0, 1]");

        Count       = count;
        WholePixels = wholePixels;

        // && binds tighter than ||, so this means no bands, or (no length and no minimum width).
        // In either case every width is 0, and IndexAt always returns -1.
        if (count == 0 || length <= 0f && minWidth <= 0f)
        {
            Start    = start;
            Width    = 0f;
            BarWidth = 0f;

            return;
        }

        // With length 100 and count 3, the width is 33.33, or 33 with whole pixels.
        // BandSnap.Bar(33, 0.7) then gives 23, and the 1 spare pixel is split before and after the
        // bands.
        float width = length / count;

        if (wholePixels)
            width = MathF.Floor(width);

        // When the minimum wins, the bands overrun the length. The spare is then negative and
        // Centred treats it as 0, so the bands start at start.
        if (width < minWidth)
            width = wholePixels ? MathF.Ceiling(minWidth) : minWidth;

        float bar = width * fill;

        if (wholePixels)
        {
            // Flooring the width leaves spare length, which is split evenly before and after the bands.
            // A band narrower than a pixel gets no bar.
            if (width < 1f)
            {
                // Reached when flooring leaves a width of 0, for example length 5 across 10 bands.
                // Count stays 10, but every band is 0 wide.
                Start    = start;
                Width    = 0f;
                BarWidth = 0f;

                return;
            }

            bar   = BandSnap.Bar(width, fill);
            start = BandSnap.Centred(start, length - width * count);
        }

        Start    = start;
        Width    = width;
        BarWidth = bar;
    }

    /// <summary>Where the band at <paramref name="index"/> starts.</summary>
    public float BandStart(int index) => Start + (index * Width);

    /// <summary>Where its bar starts, centred in it.</summary>
    public float BarStart(int index) => BandStart(index) + BandSnap.Offset(Width, BarWidth, WholePixels);

    /// <summary>The middle of the band.</summary>
    public float Centre(int index) => BandStart(index) + (Width / 2f);

    /// <summary>
    /// Every band has the same width, so the index is ignored and not checked.
    /// </summary>
    public float WidthOf(int index) => Width;
    public float BarWidthOf(int index) => BarWidth;

    /// <summary>Bands laid out across the bar of <paramref name="outer"/>'s band at <paramref name="index"/>.</summary>
    public static Bands Within<TBands>(TBands outer, int index, int count, float fill = 0.9f) where TBands : IBandLayout =>
        new(count, outer.BarStart(index), outer.BarWidthOf(index), fill);

    /// <summary>The band an x position falls in, or -1 if it falls outside them. The inverse of <see cref="Centre"/>.</summary>
    public int IndexAt(float pixel)
    {
        // The division by Width below needs a positive width.
        if (Count == 0 || Width <= 0f)
            return -1;

        // With Start 10 and Width 20, pixel 55 gives 2.25, which is band 2.
        float at = (pixel - Start) / Width;

        // Negatives are rejected before the cast because it truncates toward zero: -0.5 would
        // otherwise become band 0.
        return at < 0 || at >= Count ? -1 : (int)at;
    }
}
