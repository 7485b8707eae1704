/*
 * Lays out bands in which hidden ones take a fixed stub width and the shown ones share what
 * remains. The hidden flags are copied once. The constructor then builds a running total of band
 * starts, so band i spans from _start[i] to _start[i + 1]. Every position query is read from that
 * array, and IndexAt searches it. Indices are not checked, so one out of range throws from the
 * array.
 */
using System;
using System.Collections.Generic;

namespace Celeste.Mod.CelesteCharts;

/// <summary>Like <see cref="Bands"/>, but a band that is not shown is drawn instead as a narrow stub.</summary>
internal sealed class HideableBands : IBandLayout
{
    private readonly float[] _start;
    private readonly bool[] _hidden;
    private readonly bool _wholePixels;

    /// <param name="stub">How wide a hidden band is, in pixels.</param>
    public HideableBands(
        int count,
        float start,
        float length,
        IReadOnlyList<bool> hidden,
        float stub = 6f,
        float fill = 0.7f,
        bool wholePixels = true,
        float minWidth = 0f
    )
    {
        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count), count, "a band count cannot be negative");

        if (fill is not (> 0f and <= 1f))
            throw new ArgumentOutOfRangeException(nameof(fill), fill, "fill must be in (0, 1]");

        Count   = count;
        Stub    = stub;
        _hidden = new bool[count];
        _wholePixels = wholePixels;

        int hiddenCount = 0;

        for (int i = 0; i < count; i++)
        {
            // A list shorter than count leaves the remaining bands shown, and extra entries are
            // ignored. Later changes to the list have no effect.
            _hidden[i] = i < hidden.Count && hidden[i];

            if (_hidden[i])
                hiddenCount++;
        }

        int shown = count - hiddenCount;
        // With length 100, 5 bands and 2 of them hidden with a stub of 6, the width is (100 − 12)
        // / 3 = 29.33, or 29 with whole pixels. It drops to 0 when the stubs alone use up the
        // length, and is 0 when every band is hidden.
        float width = shown == 0 ? 0f : Math.Max(0f, (length - hiddenCount * stub) / shown);

        if (wholePixels)
            width = MathF.Floor(width);

        // The minimum applies only when some band is shown.
        if (shown > 0 && width < minWidth)
            width = wholePixels ? MathF.Ceiling(minWidth) : minWidth;

        float bar = width * fill;

        if (wholePixels && shown > 0)
        {
            bar = BandSnap.Bar(width, fill);

            // Centring happens only when a bar exists, that is when the width is at least a pixel.
            // In the example, the spare is 100 − 12 − 87 = 1.
            if (bar > 0f)
                start = BandSnap.Centred(start, length - hiddenCount * stub - width * shown);
        }

        Width    = width;
        BarWidth = bar;

        _start    = new float[count + 1];
        _start[0] = start;

        // With start 10, a width of 29 and bands 1 and 3 hidden, the starts are 10, 39, 45, 74, 80
        // and 109.
        for (int i = 0; i < count; i++)
            _start[i + 1] = _start[i] + (_hidden[i] ? stub : width);
    }

    public int Count { get; }

    /// <summary>The axis: from the first band's start to the last one's end.</summary>
    public float ContentLength => _start[Count] - _start[0];

    /// <summary>How wide a shown band is: what the stubs leave of the length, rounded down to whole pixels if asked for.</summary>
    public float Width { get; }

    public float BarWidth { get; }

    /// <summary>How wide a hidden band is.</summary>
    public float Stub { get; }

    public bool IsHidden(int index) => _hidden[index];

    public float BandStart(int index) => _start[index];

    public float WidthOf(int index) => _hidden[index] ? Stub : Width;
    /// <summary>
    /// A hidden band has no bar.
    /// </summary>
    public float BarWidthOf(int index) => _hidden[index] ? 0f : BarWidth;

    /// <summary>Where a shown band's bar starts, centred in it; a hidden band's is its own start.</summary>
    public float BarStart(int index) => _hidden[index] ? _start[index] : _start[index] + BandSnap.Offset(Width, BarWidth, _wholePixels);

    /// <summary>
    /// For a hidden band, this is the middle of its stub.
    /// </summary>
    public float Centre(int index) => _start[index] + (WidthOf(index) / 2f);

    /// <summary>The band a point falls in, hidden or not, since a hidden one is still on screen too - just narrower.</summary>
    public int IndexAt(float pixel)
    {
        // A point outside all the bands needs no search.
        if (Count == 0 || pixel < _start[0] || pixel >= _start[Count])
            return -1;

        // The starts are in increasing order, so a point's band is the last one to start at or before it.
        int low = 0, high = Count - 1;

        // Using the upper middle makes low = mid always move forward; with the lower middle, low +
        // 1 == high would loop forever. For pixel 50 in the example, the search goes mid 2 (45 ≤
        // 50, so low = 2), then mid 3 (74 > 50, so high = 2), and returns band 2. Where several
        // starts are equal, the last one wins, so a zero-width band is never returned.
        while (low < high)
        {
            int mid = (low + high + 1) / 2;

            if (_start[mid] <= pixel)
                low = mid;
            else
                high = mid - 1;
        }

        return low;
    }

    /// <summary>A strip centred in <paramref name="index"/>'s band, as wide as the band but no wider than <paramref name="maxWidth"/>.</summary>
    public (float Left, float Width) StripOf(int index, float maxWidth)
    {
        // A 29-wide band with a maxWidth of 9 gives a strip from start + 10, 9 wide. A 6-wide stub
        // keeps its whole width.
        float width = WidthOf(index);
        float marked = Math.Min(width, maxWidth);
        return (_start[index] + ((width - marked) / 2f), marked);
    }

    /// <summary>The band whose strip (see <see cref="StripOf"/>) holds a point, provided that strip lies between <paramref name="from"/> and <paramref name="to"/>; -1 otherwise.</summary>
    public int StripAt(float pixel, float maxWidth, float from = float.NegativeInfinity, float to = float.PositiveInfinity)
    {
        int index = IndexAt(pixel);
        if (index < 0)
            return -1;

        (float left, float width) = StripOf(index, maxWidth);
        // The point must lie inside the strip, and the whole strip must lie between from and to.
        return pixel >= left && pixel < left + width && left >= from && left + width <= to ? index : -1;
    }
}
