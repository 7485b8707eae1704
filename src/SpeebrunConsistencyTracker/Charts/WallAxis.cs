/*
 * The shared horizontal scale of the histogram wall's room tiles. Each room is measured from its
 * own median, in ticks (Absolute) or in percent of the median (Relative), so every tile reads
 * around the same zero. The scale spans the rooms' deviations inside their Tukey fences, zero
 * included, cut into equal bins; runs beyond either end are counted instead of stretching it. Fit
 * has no shared scale: each room is binned by itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Celeste.Mod.SpeebrunConsistencyTracker.Metrics;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

internal sealed class WallAxis
{
    private const int BinCount = 12;

    private readonly double[] _medians;
    private readonly double _width;

    public WallScale Scale { get; }
    public double Min { get; }
    public double Max { get; }

    private WallAxis(WallScale scale, double[] medians, double min, double width)
    {
        Scale = scale;
        _medians = medians;
        Min = min;
        _width = width;
        Max = min + BinCount * width;
    }

    /// <summary>The shared scale over the rooms' sorted times, or null for Fit or when no room has a time.
    /// <paramref name="minWidth"/> is the narrowest bin, in ticks, on the absolute scale.</summary>
    public static WallAxis Of(WallScale scale, TimeTicks[][] sortedRooms, long minWidth)
    {
        if (scale == WallScale.Fit)
            return null;
        double[] medians = [.. sortedRooms.Select(r => r.Length == 0 ? 0d : MetricHelper.ComputePercentile(r, 50).Ticks)];
        double low = 0, high = 0;
        for (int room = 0; room < sortedRooms.Length; room++)
        {
            if (medians[room] <= 0)
                continue;
            double[] deviations = [.. sortedRooms[room].Select(t => Deviation(scale, t, medians[room]))];
            double q1 = Quartile(deviations, 0.25), q3 = Quartile(deviations, 0.75);
            low = Math.Min(low, Math.Max(deviations[0], q1 - 1.5 * (q3 - q1)));
            high = Math.Max(high, Math.Min(deviations[^1], q3 + 1.5 * (q3 - q1)));
        }
        if (medians.All(m => m <= 0))
            return null;
        double width = (high - low) / BinCount;
        if (scale == WallScale.Absolute)
            width = Math.Max(width, minWidth);
        else if (width <= 0)
            width = 1;
        return new WallAxis(scale, medians, low, width);
    }

    public bool HasRoom(int room) => room >= 0 && room < _medians.Length && _medians[room] > 0;

    /// <summary>The room's bins across the scale (their lower and upper ends and run counts), and the runs left
    /// below and above it.</summary>
    public (List<(double, double, int)> Bins, int Low, int High) Bins(int room, TimeTicks[] sorted)
    {
        int[] counts = new int[BinCount];
        int below = 0, above = 0;
        foreach (TimeTicks time in sorted)
        {
            double value = Deviation(Scale, time, _medians[room]);
            if (value < Min)
                below++;
            else if (value > Max)
                above++;
            else
                counts[Math.Min(BinCount - 1, (int)((value - Min) / _width))]++;
        }
        return ([.. counts.Select((count, i) => (Min + i * _width, Min + (i + 1) * _width, count))], below, above);
    }

    private static double Deviation(WallScale scale, TimeTicks time, double median) =>
        scale == WallScale.Relative ? (time.Ticks / median - 1) * 100 : time.Ticks - median;

    private static double Quartile(double[] sorted, double fraction)
    {
        double index = fraction * (sorted.Length - 1);
        int lower = (int)index;
        return sorted[lower] + (index - lower) * (sorted[Math.Min(lower + 1, sorted.Length - 1)] - sorted[lower]);
    }
}
