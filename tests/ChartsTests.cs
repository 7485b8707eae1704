/*
 * Exercises the chart library's building blocks without drawing anything: scales and tick labels,
 * histogram bins, band layouts and nearest-boundary lookup, duration formatting, tooltip
 * placement, clipping and pointer input. Every check feeds literal numbers in and compares exact
 * outputs, so a changed rounding or boundary rule shows up as a single failed value. No test
 * shares state with another.
 */
using Celeste.Mod.CelesteCharts;
using Xunit;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Tests;

public class ChartsTests
{
    /// <summary>
    /// Reduces ticks to their labels so a whole axis can be compared as one array.
    /// </summary>
    private static string[] Labels<T>(IReadOnlyList<Tick<T>> ticks) => ticks.Select(t => t.Label).ToArray();

    [Fact]
    public void ScalesMapBothWaysAndTicksLandOnRoundSteps()
    {
        // Maps 0..100 onto positions 10..210, so 25 lands at 10 + 25/100 × 200 = 60, and ValueAt
        // inverts that.
        var scale = new Scale<double>(Numbers.Plain, 0, 100, 10, 210);
        Assert.Equal(60f, scale.At(25));
        Assert.Equal(25, scale.ValueAt(60), 3);
        // Asking for about five ticks over 0..100 gives a step of 50, placed at positions 10, 110
        // and 210.
        Assert.Equal([10f, 110f, 210f], scale.Ticks(5).Select(t => t.At));
        // Ends given the wrong way round are swapped, positions are not; a backwards axis keeps Min at Start.
        Assert.Equal(10f, new Scale<double>(Numbers.Plain, 100, 0, 10, 210).At(0));
        // Swapping the positions makes a backwards axis, so value 0 sits at 210.
        Assert.Equal(210f, new Scale<double>(Numbers.Plain, 0, 100, 210, 10).At(0));
        // A decreasing conversion lines the linked axis up with the first one.
        Assert.Equal(scale.At(25), scale.Linked(Numbers.Plain, v => 100 - v).At(75), 3);

        Assert.Equal(["0", "50", "100"], Labels(Numbers.Plain.Ticks(0, 100, 5)));
        // Reversed ends are sorted before ticking, and the small step of 0.5 forces one decimal on
        // every label, including 0.0 and 1.0.
        Assert.Equal(["0.0", "0.5", "1.0"], Labels(Numbers.Plain.Ticks(1, 0, 5)));
        Assert.Equal(["0.0%", "2.5%", "5.0%", "7.5%", "10.0%"], Labels(Numbers.Percent.Ticks(0, 10, 5)));
        // The integer formatter never steps below 1, so ten ticks requested over 0..2 still give
        // three.
        Assert.Equal(["0", "1", "2"], Labels(Numbers.Integers.Ticks(0, 2, 10)));
        // A zero-width range yields a single tick at that value; a NaN end yields none.
        Assert.Equal(["0.3"], Labels(Numbers.Plain.Ticks(0.3, 0.3, 5)));
        Assert.Empty(Numbers.Plain.Ticks(0, double.NaN, 5));
    }

    [Fact]
    public void BinsAreHalfOpenAndRefuseBadEdges()
    {
        // Edges 0, 10 and 20 make two closed bins; the two open ends add "<0" and "20+" around
        // them.
        var open = Bins.Edges(Numbers.Plain, 0, 10, 20).WithUnderflow().WithOverflow();
        Assert.Equal(["<0", "0 to 10", "10 to 20", "20+"], open.All.Select(b => b.Label));
        // Bins are half open: 0 falls in the first bin and 20 falls in the overflow, not in "10 to
        // 20".
        Assert.Equal([0, 1, 2, 3], new double[] { -1, 0, 15, 20 }.Select(open.IndexOf));

        var closed = Bins.Edges(Numbers.Plain, 0, 10, 20);
        // Without open ends, values outside the edges are tallied as Below (-1) and Above (20, 25)
        // but still counted in Total, which is 6.
        var counts = closed.Count([-1, 0, 9.9, 10, 20, 25]);
        Assert.Equal([2, 1], counts.Counts);
        Assert.Equal((1, 2, 6, 2), (counts.Below, counts.Above, counts.Total, counts.Tallest));

        // NaN or repeated edges leave no bins and no open ends; misses still split below and above.
        var nan = Bins.Edges(Numbers.Plain, 0, double.NaN, 10).WithOverflow();
        // A NaN edge drops the bins and the requested overflow, and IndexOf reports -1 for any
        // value.
        Assert.Equal((0, false, -1), (nan.All.Count, nan.HasOverflow, nan.IndexOf(5)));
        // Even with no bins, -5 is tallied below and 5 above.
        Assert.Equal((1, 1), (nan.Count([-5, 5]).Below, nan.Count([-5, 5]).Above));
        Assert.Empty(Bins.Edges(Numbers.Plain, 0, 0, 10).All);
        // Out-of-order edges throw even when a NaN is also present, whereas the descending 10,
        // NaN, 0 below yields no bins.
        Assert.Throws<ArgumentException>(() => Bins.Edges(Numbers.Plain, 0, double.NaN, 20, 10));
        Assert.Empty(Bins.Edges(Numbers.Plain, 10, double.NaN, 0).All);

        var pairs = Bins.Integers(1, 100);
        // With the default width, 1..100 splits into 50 bins of two integers each.
        Assert.Equal((50, "1-2", "99-100"), (pairs.All.Count, pairs.All[0].Label, pairs.All[^1].Label));
        // A last bin holding a single integer is labelled with that number alone.
        Assert.Equal(["1-3", "4-6", "7-9", "10"], Bins.Integers(1, 10, width: 3).All.Select(b => b.Label));
        // Labels that contain a negative number use "to" rather than a dash.
        Assert.Equal(["-3 to -1", "0-2"], Bins.Integers(-3, 2, width: 3).All.Select(b => b.Label));

        var frames = new Durations(10);
        // Bin lowers snap to multiples of the width, so the range 3..23 starts at 0 rather than 3.
        Assert.Equal([0L, 10, 20], Bins.Frames(frames, 23, 3, 10).All.Select(b => b.Lower));
        // An origin shifts the grid: with origin 5 and width 10 the lowers are -15, -5 and 5,
        // which cover -7..12.
        Assert.Equal([-15L, -5, 5], Bins.Frames(frames, -7, 12, 10, origin: 5).All.Select(b => b.Lower));
        var wide = Bins.Frames(frames, 0, 999, 10);
        // Covering 0..999 at width 10 would need about 100 bins; the count is held to 50 and the
        // first bin's upper becomes 20.
        Assert.Equal((50, 20L), (wide.All.Count, wide.All[0].Upper));
    }

    [Fact]
    public void BandLayoutsPlaceBandsAndFindNearestBoundaries()
    {
        // Three whole-pixel bands in 100 take 33 each; bars are 23 wide and inset by 5.
        var bands = new Bands(3, 0, 100, wholePixels: true);
        Assert.Equal((33f, 23f, 5f), (bands.Width, bands.BarWidth, bands.BarStart(0) - bands.BandStart(0)));
        // IndexAt uses the whole band, so 0.5 is in band 0 even though the bar starts at 5; 99.5
        // lies beyond the 99 used.
        Assert.Equal([-1, 0, 2, -1], new[] { -0.5f, 0.5f, 98.5f, 99.5f }.Select(bands.IndexAt));

        var hideable = new HideableBands(5, 10, 100, [false, true, false, true]);
        // Hidden bands 1 and 3 keep a 6-wide slot, while visible bands take 29.
        Assert.Equal([10f, 39f, 45f, 74f, 80f], Enumerable.Range(0, 5).Select(hideable.BandStart));
        // A hidden band has zero bar width, and a point past the last band finds none.
        Assert.Equal((2, 0f, -1), (hideable.IndexAt(50), hideable.BarWidthOf(1), hideable.IndexAt(109)));

        var even = new Bands(3, 0, 30);
        // Boundaries of three 10-wide bands are 0, 10, 20 and 30; 15 is equally near 10 and 20 and
        // takes the lower index 1, and out-of-range points clamp.
        Assert.Equal([0, 1, 3], new[] { -5f, 15f, 29f }.Select(p => BandEdges.Nearest(even, p)));
        // With no bands, the only boundary is index 0.
        Assert.Equal(0, BandEdges.Nearest(new HideableBands(0, 5, 10, []), 7));
        // The last boundary is the end of the pinned band, not its start.
        var pinned = new PinnedEndBands(new HideableBands(2, 0, 20, [], wholePixels: false), 2, 0, 100, 20, 0.7f);
        // Near the pinned band, 118 resolves to its end (3) and 102 to its start (2).
        Assert.Equal((3, 2), (BandEdges.Nearest(pinned, 118), BandEdges.Nearest(pinned, 102)));
        // A point past the pinned band, such as 125, hits no band.
        Assert.Equal((2, -1), (pinned.IndexAt(110), pinned.IndexAt(125)));
        // A stepped line's shared x answers with the first of the vertices there.
        var stepped = new LinePoints([0, 10, 10, 20], [0, 0, 5, 5]);
        // Vertices 1 and 2 share x = 10; 15 lies halfway between x = 10 and x = 20 and still
        // resolves to index 1, the first vertex at x = 10.
        Assert.Equal([1, 1, 1], new[] { 10f, 12f, 15f }.Select(stepped.NearestX));

        // Edge zones use a margin of 4 around a 100 × 100 window.
        var window = new Area(0, 0, 100, 100);
        Assert.Equal([WindowZone.TopLeft, WindowZone.Left, WindowZone.BottomRight, WindowZone.Bottom, WindowZone.Body],
            new[] { (2f, 6f), (2f, 50f), (97f, 97f), (50f, 98f), (50f, 50f) }.Select(p => EdgeZones.At(window, p.Item1, p.Item2, 4)));
        // TopLeft reports two of the four sides as set.
        Assert.Equal((true, false, true, false), EdgeZones.Sides(WindowZone.TopLeft));
    }

    [Fact]
    public void DurationsWriteOneUnitPerRulerAndRoundToFrames()
    {
        // Ticks are TimeSpan ticks (10,000,000 per second): 15,000,000 is 1.5 s and 650,420,000 is
        // 1:05.042, and hours are not folded into days.
        Assert.Equal(["1.500", "-1.500", "1:05.042", "25:00:00.000"],
            new[] { 15_000_000L, -15_000_000, 650_420_000, TimeSpan.FromHours(25).Ticks }.Select(Durations.Times.Format));
        // Deltas carry an explicit plus sign on positive values but none on zero.
        Assert.Equal(("+1.500", "0.000"), (Durations.Deltas.Format(15_000_000), Durations.Deltas.Format(0)));

        // A one-frame span of 1,000,000 ticks steps by two frames, 340,000 ticks each, so labels
        // stay in seconds.
        Assert.Equal(["0.000", "0.034", "0.068"], Labels(Durations.Times.Ticks(0, 1_000_000, 4)));
        // Over a minute the ruler switches to minutes and seconds, with every label in the same
        // unit.
        Assert.Equal(["0:00", "0:30", "1:00"], Labels(Durations.Times.Ticks(0, 600_000_000, 4)));
        Assert.Equal(["-0:30", "0:00", "0:30", "1:00", "1:30"], Labels(Durations.Times.Ticks(900_000_000, -300_000_000, 5)));
        // A span shorter than one frame gives a single tick at its start.
        Assert.Equal([50_000L], Durations.Times.Ticks(50_000, 60_000, 3).Select(t => t.Value));

        // A frame here is 170,000 ticks: 255,000 is 1.5 frames and rounds away from zero to 2,
        // while 85,000 is exactly half and rounds up to one frame.
        Assert.Equal([340_000L, -340_000, 0, 170_000],
            new[] { 255_000L, -255_000, 84_999, 85_000 }.Select(Durations.Times.NearestFrame));
        // Midpoints and fractions across the full long range do not overflow.
        Assert.Equal(long.MaxValue, Durations.Times.Between(0, long.MaxValue, 2));
        Assert.Equal(0.5, Durations.Times.Fraction(0, long.MinValue, long.MaxValue), 6);
    }

    [Fact]
    public void TooltipsSitAboveFlipBelowAndStayApart()
    {
        var within = new Area(0, 0, 400, 300);
        // The tip is centred on x and sits 8 above y: 100 − 30 = 70 and 50 − 20 − 8 = 22.
        Assert.Equal(new Area(70, 22, 60, 20), TooltipLayout.At(100, 50, 60, 20, within));
        // At y = 20 there is no room above (-8), so the tip flips to 8 below: 28.
        Assert.Equal(new Area(70, 28, 60, 20), TooltipLayout.At(100, 20, 60, 20, within));
        // A fractional centre rounds to whole pixels: 70.6 becomes 71.
        Assert.Equal(new Area(71, 22, 60, 20), TooltipLayout.At(100.6f, 50, 60, 20, within));
        // Tips are clamped inside the area (0 at the left, 400 − 60 = 340 at the right), and one
        // wider than the area starts at 0.
        Assert.Equal((0f, 340f, 0f), (TooltipLayout.At(10, 50, 60, 20, within).X,
            TooltipLayout.At(395, 50, 60, 20, within).X, TooltipLayout.At(100, 50, 500, 20, within).X));
        // Beside centres the tip on the box and puts it 8 below the box's bottom: 10 + 30 + 8 =
        // 48.
        Assert.Equal(new Area(90, 48, 40, 10), TooltipLayout.Beside(new Area(100, 10, 20, 30), 40, 10, within));

        Area[] tips = [new(0, 100, 50, 20), new(10, 110, 50, 20), new(0, 10, 50, 20), new(10, 15, 50, 20), new(50, 0, 10, 10)];
        TooltipLayout.Separate(tips, within);
        // Overlapping tips are pushed 22 apart (height plus a 2 gap): the second moves up to 78,
        // but 10 − 22 would leave the area, so the fourth moves down to 32; the last only touches
        // the third's edge and stays.
        Assert.Equal([100f, 78f, 10f, 32f, 0f], tips.Select(t => t.Y));
    }

    [Fact]
    public void ClipTrimsFillsAndLinesAndDropsCutText()
    {
        var window = new Area(0, 0, 100, 100);
        Mark Clipped(Mark mark, float dx = 0, float dy = 0)
        {
            // A false result means nothing of the mark is left to draw.
            Assert.True(Clip.To(window, in mark, dx, dy, out Mark shown));
            return shown;
        }
        Mark Fill(float x1, float y1, float x2, float y2) => new(MarkKind.Fill, x1, y1, x2, y2, Rgba.White);
        Mark Line(float x1, float y1, float x2, float y2) => new(MarkKind.Line, x1, y1, x2, y2, Rgba.White);
        (float, float, float, float) Ends(Mark m) => (m.X1, m.Y1, m.X2, m.Y2);

        Assert.Equal(new Area(0, 0, 50, 50), Clipped(Fill(-10, -10, 50, 50)).Box);
        // The offsets move the mark before clipping, and Box is x, y, width, height.
        Assert.Equal(new Area(20, 30, 40, 40), Clipped(Fill(10, 10, 50, 50), 10, 20).Box);
        // A fill that starts at the right edge keeps no width and is dropped.
        Assert.False(Clip.To(window, Fill(100, 0, 120, 50), 0, 0, out _));

        var text = new Mark(MarkKind.Text, 80, 10, 100, 20, Rgba.White, Text: "12");
        Assert.True(Clip.To(window, in text, 0, 0, out _));
        // Text is never cut: shifted one unit past the edge, it is dropped whole.
        Assert.False(Clip.To(window, in text, 1, 0, out _));

        Assert.Equal((0f, 50f, 50f, 50f), Ends(Clipped(Line(-50, 50, 50, 50))));
        // A clipped line keeps its direction from its first end to its second.
        Assert.Equal((100f, 100f, 0f, 0f), Ends(Clipped(Line(150, 150, -50, -50))));
        // Lines wholly above or to the right of the window are dropped.
        Assert.False(Clip.To(window, Line(-10, -5, 50, -5), 0, 0, out _));
        Assert.False(Clip.To(window, Line(150, 0, 200, 50), 0, 0, out _));
    }

    [Fact]
    public void PointerFeedAdvancesOncePerFrame()
    {
        // The pointer is read through feed.Pointer, and each Feed supplies a frame number, an
        // input and a running wheel total.
        var feed = new PointerFeed();
        var pointer = feed.Pointer;
        feed.Feed(1, new PointerInput(10, 10), 0);
        feed.Feed(2, new PointerInput(10, 10, Left: true), 0);
        // The button that was up in frame 1 and down in frame 2 counts as a press.
        Assert.True(pointer.Pressed());
        feed.Feed(3, new PointerInput(11, 10), 0);
        // A second read in the same frame keeps the click and the position.
        feed.Feed(3, new PointerInput(50, 50), 0);
        Assert.Equal((true, 11f, 3L), (pointer.Clicked(), pointer.X, pointer.Updates));
        feed.Feed(4, new PointerInput(11, 10), 0);
        // The click lasts only for the frame of the release.
        Assert.False(pointer.Clicked());

        // Wheel detents come in steps of 120 and the rest carries; blank frames drop the scroll.
        int[] wheel = [250, 250, 360];
        for (int i = 0; i < 3; i++)
            feed.Feed(5 + i, new PointerInput(11, 10), wheel[i]);
        // The wheel total goes 250, 250, 360: 250 gives two detents with 10 over, 0 gives none,
        // and 110 plus the carried 10 gives exactly one.
        Assert.Equal(1, pointer.Wheel);
        feed.Blank(8, new PointerInput(11, 10, Left: true, Wheel: 5), 1000);
        Assert.Equal((0, false), (pointer.Wheel, pointer.Held()));
        feed.Feed(9, new PointerInput(11, 10), 1000);
        // The blank frame absorbed the jump to 1000, so this frame sees no change.
        Assert.Equal(0, pointer.Wheel);

        // A press that moves four units is a drag, and its release is no click.
        feed.Feed(10, new PointerInput(0, 0, Left: true), 1000);
        feed.Feed(11, new PointerInput(2, 3, Left: true), 1000);
        // (2, 3) is about 3.6 from the press point, below the four-unit threshold; (3, 3) is about
        // 4.2.
        Assert.False(pointer.Dragging());
        feed.Feed(12, new PointerInput(3, 3, Left: true), 1000);
        Assert.True(pointer.Dragging());
        feed.Feed(13, new PointerInput(3, 3), 1000);
        Assert.Equal((true, false), (pointer.DragEnded(), pointer.Clicked()));

        // Two quick clicks near each other double; a third starts over.
        bool[] doubled = new bool[3];
        for (int i = 0; i < 3; i++)
        {
            feed.Feed(14 + 2 * i, new PointerInput(3, 3, Left: true), 1000);
            feed.Feed(15 + 2 * i, new PointerInput(3, 3), 1000);
            doubled[i] = pointer.DoubleClicked();
        }
        // The third click follows a completed double, so it begins a new count.
        Assert.Equal([false, true, false], doubled);
    }
}
