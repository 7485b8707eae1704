/*
 * Puts a scrolling HideableBands in front of one extra band at a fixed position. Indices below the
 * scrolling count are passed on to the inner layout, and any higher index means the pinned band.
 * Hit testing checks the pinned band first, then cuts off points left of the left edge. Otherwise
 * it asks the inner layout at the point plus the scroll shift. Width and BarWidth report the
 * scrolling bands only.
 */
namespace Celeste.Mod.CelesteCharts;

/// <summary>A <see cref="HideableBands"/> that scrolls, followed by one more band pinned at a fixed place with its own width.</summary>
internal sealed class PinnedEndBands : IBandLayout
{
    private readonly int _scrollingCount;
    private readonly float _pinnedStart;
    private readonly float _pinnedWidth;
    private readonly float _pinnedBar;
    private readonly float _left;

    public PinnedEndBands(HideableBands scrolling, int scrollingCount, float left, float pinnedStart, float pinnedWidth, float fill)
    {
        Scrolling             = scrolling;
        _scrollingCount = scrollingCount;
        _left             = left;
        _pinnedStart      = pinnedStart; _pinnedWidth = pinnedWidth;
        // The pinned bar is width × fill and is not snapped by BandSnap.Bar, although BarStart
        // does floor its offset.
        _pinnedBar        = pinnedWidth * fill;
    }

    public HideableBands Scrolling       { get; }

    public int Count => _scrollingCount + 1;

    public float Width => Scrolling.Width;

    public float BarWidth => Scrolling.BarWidth;

    public float BandStart(int index)
    {
        // Every index at or past the scrolling count maps to the pinned band, not just the one
        // straight after the last scrolling band.
        return index >= _scrollingCount ? _pinnedStart : Scrolling.BandStart(index);
    }
    public float WidthOf(int index)
    {
        return index >= _scrollingCount ? _pinnedWidth : Scrolling.WidthOf(index);
    }
    public float BarWidthOf(int index)
    {
        return index >= _scrollingCount ? _pinnedBar : Scrolling.BarWidthOf(index);
    }

    public float BarStart(int index) => index >= _scrollingCount
        ? _pinnedStart + BandSnap.Offset(_pinnedWidth, _pinnedBar, true)
        : Scrolling.BarStart(index);

    public float Centre(int index) => BandStart(index) + (WidthOf(index) / 2f);

    /// <summary>The band a point falls in, the pinned one included, or -1 if none.</summary>
    public int IndexAt(float pixel) => IndexAt(pixel, 0f);

    /// <summary>The band a point falls in: the pinned one if the point is within it, otherwise the scrolling band found at the point moved by <paramref name="shift"/>, or -1 if the point is left of <c>left</c> or falls in no band.</summary>
    public int IndexAt(float pixel, float shift)
    {
        // The pinned band is checked before anything else, so it wins over any scrolling band
        // behind it. A point past its right end gets -1.
        if (pixel >= _pinnedStart)
            return pixel >= _pinnedStart + _pinnedWidth ? -1 : _scrollingCount;

        if (pixel < _left)
            return -1;

        // The shift turns a screen point into a position in the scrolling layout. With shift 150,
        // pixel 100 is looked up as 250.
        int scrolling = Scrolling.IndexAt(pixel + shift);
        // Bands that the inner layout has beyond the scrolling count are not counted as hits.
        return scrolling >= _scrollingCount ? -1 : scrolling;
    }
}
