/*
 * Turns a sorted list of edges into chart bars and tallies values into them. Bins<T> checks and
 * copies the edges once, builds the bar list with captions from a label callback, and maps each
 * value to a bar by bisecting the edges, shifting the index when an underflow bar leads the list.
 * Count sends every value, or every pre-tallied pair, through that mapping into a BinCounts, and
 * values that miss every bar go to Below or Above. The static Bins class picks edges for
 * whole-number series and frame durations, widening the step until the bar count fits, and
 * supplies the default captions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Celeste.Mod.CelesteCharts;

/// <summary>One bar's span.</summary>
/// <param name="Shape"><see cref="BinShape.Underflow"/> and <see cref="BinShape.Overflow"/> are
/// the <c>&lt; Upper</c> and <c>Lower+</c> bins, both sitting on an outer edge.</param>
internal readonly record struct Bin<T>(T Lower, T Upper, BinShape Shape, string Label);

/// <summary>How many inputs fell in each bin.</summary>
/// <remarks>
/// <see cref="Below"/> and <see cref="Above"/> are the inputs no bin catches: the ones beneath
/// <c>edges[0]</c> and the ones at or past the last edge. <see cref="BinShape.Underflow"/> and
/// <see cref="BinShape.Overflow"/> bins catch those instead, one end of the list each.
/// </remarks>
internal sealed record BinCounts(int[] Counts, int Below, int Above)
{
    /// <summary>Every input that was tallied, in a bin or out of all of them.</summary>
    public int Total { get; } = Sum(Counts) + Below + Above;
    /// <summary>
    /// Zero when there are no bins or every bin is empty, because the scan starts from zero.
    /// </summary>
    public int Tallest { get; } = Max(Counts);

    private static int Sum(int[] counts) { int sum = 0; foreach (int count in counts) sum += count; return sum; }

    private static int Max(int[] counts)
    {
        int tallest = 0;
        foreach (int count in counts) tallest = Math.Max(tallest, count);
        return tallest;
    }
}

/// <summary>
/// Bins between ascending edges, with optional open-ended bins below the first edge and past the last.
/// </summary>
internal sealed partial class Bins<T>
{
    private readonly IValueKind<T> _kind;
    private readonly T[] _edges;
    private readonly Func<Bin<T>, string> _label;

    public IReadOnlyList<Bin<T>> All { get; }
    public bool HasUnderflow { get; }
    public bool HasOverflow { get; }

    public Bins(IValueKind<T> kind, IReadOnlyList<T> edges, Func<Bin<T>, string> label, bool underflow = false, bool overflow = false)
    {
        // A bin needs both of its ends. A NaN edge or a repeated edge leaves no usable bins,
        // and edges out of order are rejected.
        bool valid = edges.Count >= 2;
        for (int i = 0; i < edges.Count; i++)
        {
            if (IsNaN(edges[i])) { valid = false; continue; }
            // An edge next to a NaN is not compared with it, so order is checked only between
            // neighbouring non-NaN edges, and a NaN does not stop a later descending pair from
            // throwing.
            if (i == 0 || IsNaN(edges[i - 1])) continue;

            int order = kind.Compare(edges[i - 1], edges[i]);
            if (order > 0) throw new ArgumentException($"edges must ascend (edge {i})", nameof(edges));
            // Equal neighbours would make a zero-width bin, so the whole set is marked empty
            // instead of throwing.
            if (order == 0) valid = false;
        }

        _kind = kind;
        // Copied into a private array so later changes to the caller's list cannot move the edges;
        // the With methods rebuild from this copy.
        _edges = new T[edges.Count];
        { int i = 0; foreach (T edge in edges) _edges[i++] = edge; }
        _label = label;
        // When the edges are invalid, both open ends are switched off, so an empty set never
        // reports an underflow or overflow bin.
        HasUnderflow = underflow && valid;
        HasOverflow = overflow && valid;
        Empty = !valid;

        var all = new List<Bin<T>>(_edges.Length + 1);
        if (Empty) { All = all; return; }

        // Each open-ended bin uses the same edge for both bounds, and only Shape sets it apart
        // from a range. For edges [0, 10, 20] with both ends on, All is <0, 0 to 10, 10 to 20,
        // 20+.
        if (underflow) all.Add(Labelled(_edges[0], _edges[0], BinShape.Underflow));
        for (int i = 0; i + 1 < _edges.Length; i++)
            all.Add(Labelled(_edges[i], _edges[i + 1], BinShape.Range));
        if (overflow) all.Add(Labelled(_edges[_edges.Length - 1], _edges[_edges.Length - 1], BinShape.Overflow));

        All = all;
    }

    /// <summary>A NaN edge, for the floating kinds; other kinds have none.</summary>
    private static bool IsNaN(T value) => value is double d && double.IsNaN(d) || value is float f && float.IsNaN(f);

    /// <summary>The same bins with the top one open-ended.</summary>
    public Bins<T> WithOverflow() => new(_kind, _edges, _label, HasUnderflow, overflow: true);

    private bool Empty { get; }

    /// <summary>The same bins with the bottom one open-ended.</summary>
    public Bins<T> WithUnderflow() => new(_kind, _edges, _label, underflow: true, HasOverflow);

    /// <summary>The same bins drawn with another caption.</summary>
    public Bins<T> WithLabels(Func<Bin<T>, string> label) => new(_kind, _edges, label, HasUnderflow, HasOverflow);

    /// <summary>The bin <paramref name="value"/> falls in, or -1 when no bin takes it.</summary>
    public int IndexOf(T value)
    {
        if (Empty) return -1;

        // With the edges above and both open ends on, 15 bisects to range 1 and shifts to index 2.
        // The value 20 sits on the last edge, so RangeIndex gives 2 and it goes to the overflow
        // bar at 3. The value -1 goes to the underflow bar at 0.
        int bin = RangeIndex(value);
        if (bin == -1) return HasUnderflow ? 0 : -1;
        if (bin == _edges.Length - 1) return HasOverflow ? All.Count - 1 : -1;
        return bin + (HasUnderflow ? 1 : 0);
    }

    /// <summary>How many values fell in each bin.</summary>
    public BinCounts Count(IEnumerable<T> values)
    {
        // Sized from All, so it already has slots for any open-ended bins.
        var counts = new int[All.Count];
        int below = 0, above = 0;
        foreach (T value in values) Tally(value, 1, counts, ref below, ref above);
        return new BinCounts(counts, below, above);
    }

    /// <summary>How many values fell in each bin, for data that arrives already tallied.</summary>
    public BinCounts Count(IEnumerable<KeyValuePair<T, int>> tallies)
    {
        var counts = new int[All.Count];
        int below = 0, above = 0;
        foreach (KeyValuePair<T, int> tally in tallies) Tally(tally.Key, tally.Value, counts, ref below, ref above);
        return new BinCounts(counts, below, above);
    }

    private void Tally(T value, int times, int[] counts, ref int below, ref int above)
    {
        // With no usable bins, every value is a miss. It counts as below when it compares under
        // the first edge, and as above otherwise, including when there are no edges at all.
        if (Empty) { if (_edges.Length != 0 && _kind.Compare(value, _edges[0]) < 0) below += times; else above += times; return; }

        int bin = IndexOf(value);
        if (bin >= 0) { counts[bin] += times; return; }

        // A miss only happens at an end that has no open bin, so the range index shows which side
        // the value fell off.
        if (RangeIndex(value) == -1) below += times;
        else above += times;
    }

    /// <summary>
    /// The range bin <paramref name="value"/> falls in, ignoring the underflow and overflow
    /// bins: -1 when it is under the first edge, <c>edges.Count - 1</c> when it falls on or
    /// past the last. A bisect over the edges.
    /// </summary>
    private int RangeIndex(T value)
    {
        // Ranges are half-open: a value equal to an edge belongs to the bin that starts there, and
        // the last edge itself counts as past the end.
        if (_kind.Compare(value, _edges[0]) < 0) return -1;
        if (_kind.Compare(value, _edges[_edges.Length - 1]) >= 0) return _edges.Length - 1;

        int lo = 0, hi = _edges.Length - 1;
        // The loop keeps edges[lo] <= value < edges[hi] and stops when the two are adjacent, so lo
        // is the bin. For edges [0, 10, 20] and 5: mid is 1, 5 is under 10, hi becomes 1, and the
        // result is 0.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (_kind.Compare(value, _edges[mid]) < 0) hi = mid;
            else lo = mid;
        }
        return lo;
    }

    private Bin<T> Labelled(T lower, T upper, BinShape shape)
    {
        // Built with an empty caption first so the label callback sees the finished bounds and
        // shape, then copied with the caption the callback returns.
        var bin = new Bin<T>(lower, upper, shape, "");
        return bin with { Label = _label(bin) };
    }
}

/// <summary>
/// Builds <see cref="Bins{T}"/> for the common shapes.
/// </summary>
internal static class Bins
{
    /// <summary>Whole numbers from <paramref name="first"/> through <paramref name="last"/>.</summary>
    /// <remarks>
    /// <paramref name="width"/> values share a bar, and the groups widen until they fit in
    /// <paramref name="maxBins"/>.
    /// </remarks>
    public static Bins<double> Integers(int first, int last, int width = 1, int maxBins = 50)
    {
        if (width < 1) throw new ArgumentOutOfRangeException(nameof(width), width, "a group holds at least one value");
        if (maxBins < 1) throw new ArgumentOutOfRangeException(nameof(maxBins), maxBins, "at least one bin");
        // An inverted range gets a bin set with no edges, which is empty.
        if (last < first) return new Bins<double>(Numbers.Integers, [], IntegerLabel);

        // Widened in `long` before dividing, so a wide series over many values cannot wrap.
        long span = (long)last - first + 1;
        long groups = width;
        // Ceiling division checks whether the requested width fits. If it does not, the width
        // becomes the ceiling of span over maxBins. For 1 through 100 with width 1 and 50 bars,
        // 100 groups exceed 50, so groups becomes 2 and the edges run 1, 3, ..., 99, 101.
        if ((span + groups - 1) / groups > maxBins) groups = (span + maxBins - 1) / maxBins;

        var edges = new List<double>();
        for (long edge = first; edge <= last; edge += groups) edges.Add(edge);
        // The closing edge sits one past last and is added as a double, so int.MaxValue still gets
        // an upper bound. The final group can be narrower: 1 through 10 in threes gives edges 1,
        // 4, 7, 10, 11, and the last bin holds only 10.
        edges.Add(last + 1d);

        return new Bins<double>(Numbers.Integers, edges, IntegerLabel);
    }

    /// <summary>
    /// Bins of whole frames over <paramref name="min"/>..<paramref name="max"/> (endpoints in
    /// either order), about <paramref name="preferredWidth"/> ticks each and at most
    /// <paramref name="maxBins"/> of them. The edges stay whole widths away from
    /// <paramref name="origin"/>.
    /// </summary>
    public static Bins<long> Frames(Durations kind, long min, long max, long preferredWidth, int maxBins = 50, long origin = 0)
    {
        if (maxBins < 1) throw new ArgumentOutOfRangeException(nameof(maxBins), maxBins, "at least one bin");

        // Extreme inputs overflow the checked arithmetic; they get empty bins instead.
        try { return CheckedFrames(kind, min, max, preferredWidth, maxBins, origin); }
        catch (OverflowException) { return new Bins<long>(kind, [], bin => RangeLabel(kind, bin)); }
    }

    private static Bins<long> CheckedFrames(Durations kind, long min, long max, long preferredWidth, int maxBins, long origin)
    {
        if (min > max) (min, max) = (max, min);

        long frame = kind.FrameTicks;
        // Rounded up to whole frames, starting from at least one tick.
        long width = WholeFrames(Math.Max(preferredWidth, 1), frame);
        // The first edge is the largest origin-aligned multiple of width at or below min. For min
        // 3, max 23, width 10 and origin 0, start is 0 and count is 23 / 10 + 1 = 3, giving edges
        // 0, 10, 20, 30. So max always lands inside the last bin and never on its upper edge.
        long start = checked(origin + FloorTo(min - origin, width));
        long count = checked((max - start) / width + 1);

        // Too many to draw: widen, then cut again at the whole frame count that fits.
        if (count > maxBins)
        {
            // The first guess covers the span in maxBins steps. Re-aligning start to origin can
            // still leave one bin too many, so the loop adds one frame at a time until the bins
            // fit. For min 0, max 999, 10-tick frames and 50 bars, width 10 gives 100 bins, the
            // guess of 20 gives 50, and the loop stops at once.
            width = Math.Max(width, WholeFrames(checked((max - min) / maxBins + 1), frame));
            while (true)
            {
                start = checked(origin + FloorTo(min - origin, width));
                count = checked((max - start) / width + 1);
                if (count <= maxBins) break;
                width = checked(width + frame);
            }
        }

        var edges = new long[checked(count + 1)];
        // count + 1 edges make count bins.
        for (long i = 0; i <= count; i++) edges[i] = checked(start + i * width);

        return new Bins<long>(kind, edges, bin => RangeLabel(kind, bin));
    }

    /// <summary>Bins over arbitrarily spaced <paramref name="edges"/>.</summary>
    public static Bins<T> Edges<T>(IValueKind<T> kind, params T[] edges) =>
        new(kind, edges, bin => RangeLabel(kind, bin));

    // Each range covers the whole numbers from its lower edge up to one below its upper edge.
    private static string IntegerLabel(Bin<double> bin)
    {
        CultureInfo invariant = CultureInfo.InvariantCulture;
        // Upper is exclusive, so the last whole number shown is one below it; edges from Integers
        // are whole numbers, so the casts drop nothing.
        long first = (long)bin.Lower;
        long last = (long)bin.Upper - 1;
        return bin.Shape == BinShape.Underflow ? "<" + first.ToString(invariant) :
            bin.Shape == BinShape.Overflow ? first.ToString(invariant) + "+" :
            first == last ? first.ToString(invariant) :
            first < 0 ? $"{first.ToString(invariant)} to {last.ToString(invariant)}" :
            $"{first.ToString(invariant)}-{last.ToString(invariant)}";
    }

    /// <summary>
    /// Underflow's Upper and Overflow's Lower are both the outer edge, so each caption names that
    /// edge.
    /// </summary>
    private static string RangeLabel<T>(IValueKind<T> kind, Bin<T> bin) =>
        bin.Shape == BinShape.Underflow ? "<" + kind.Format(bin.Upper) :
        bin.Shape == BinShape.Overflow ? kind.Format(bin.Lower) + "+" :
        $"{kind.Format(bin.Lower)} to {kind.Format(bin.Upper)}";

    /// <summary>
    /// Rounds up to a multiple of frame: 25 ticks with 10-tick frames gives 30.
    /// </summary>
    private static long WholeFrames(long ticks, long frame) => checked((ticks + frame - 1) / frame * frame);

    /// <summary>
    /// Floors toward negative infinity, not zero: -7 with step 5 gives -5 from the division, and
    /// the negative remainder -2 pulls it down to -10.
    /// </summary>
    private static long FloorTo(long value, long step) => value / step * step - (value % step < 0 ? step : 0);
}
