/*
 * Provides the whole-pixel rules that Bands, HideableBands and PinnedEndBands share: the bar's
 * width, its offset in the band, and how the bands are centred on the axis.
 */
using System;

namespace Celeste.Mod.CelesteCharts;

/// <summary>Snapping of bands and bars to whole pixels, shared by the band layouts.</summary>
internal static class BandSnap
{
    /// <summary>How wide a bar is within a band of this width, in whole pixels. At least one pixel, but leaving a pixel's gap once the band is two or more pixels wide.</summary>
    public static float Bar(float width, float fill) => width < 1
        ? 0f // A band narrower than a pixel gets no bar.
        : Math.Clamp(MathF.Floor(width * fill), 1f, Math.Max(1f, width - (width >= 2f ? 1f : 0f)));

    /// <summary>Where a bar starts within its band, centred, and floored to a whole pixel when <paramref name="floor"/> is set.</summary>
    public static float Offset(float width, float bar, bool floor)
    {
        // With a band 33 wide and a bar 23 wide, the offset is 5.
        float offset = (width - bar) / 2f;
        return (floor) ? MathF.Floor(offset) : offset;
    }

    /// <summary>The start moved on by half the spare length, rounded to a whole pixel, so the bands sit centred in the axis.</summary>
    public static float Centred(float start, float spare) => MathF.Round(start + (Math.Max(0f, spare) / 2f));
}
