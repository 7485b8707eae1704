/*
 * Turns a practice session's segment and per-room times into summary statistics and a
 * histogram-based peak report, with helpers to decide where each metric is shown and how it is
 * formatted. Segment and room helpers wrap their work in MetricContext.GetOrCompute under fixed
 * string keys, so each figure is computed once per context and later helpers reuse earlier cached
 * values such as the sorted list, mean or median. Most helpers take times already sorted
 * ascending. GetFullPeakAnalysis bins the times, finds local maxima, refines their positions,
 * splits runs between a fast and a backup cluster and writes a one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Metrics;

public static class MetricHelper
{
    /// <summary>
    /// Placeholder text used wherever a metric has no value to show.
    /// </summary>
    public const string NoData = "-";

    /// <summary>
    /// Builds one NoData entry per room; a room count of zero gives an empty list.
    /// </summary>
    public static List<string> NoDataPerRoom(int roomCount)
    {
        List<string> result = new();

        result.AddRange(Enumerable.Repeat(NoData, roomCount));

        return result;
    }

    /// <summary>
    /// Also fills the cached sorted segment list as a side effect, so later segment helpers reuse
    /// it.
    /// </summary>
    public static bool HasSegmentTimes(PracticeSession session, MetricContext context)
        => SortedSegmentValues(session, context).Count > 0;

    // ========================================================================
    // STATS & MATH
    // ========================================================================
    public static bool IsMetricEnabled(MetricOutputChoice choice, MetricOutput mode)
    {
        // The choice is mapped to flags and tested for any overlap, so Both matches an Overlay or
        // Export mode. Unrecognised choices map to Off and never match.
        return (FromChoice(choice) & mode) != 0;
    }

    private static MetricOutput FromChoice(MetricOutputChoice choice)
    {
        return choice switch
        {
            MetricOutputChoice.Off => MetricOutput.Off,
            MetricOutputChoice.Overlay => MetricOutput.Overlay,
            MetricOutputChoice.Export => MetricOutput.Export,
            MetricOutputChoice.Both => MetricOutput.Overlay | MetricOutput.Export,
            _ => MetricOutput.Off,
        };
    }

    public static string FormatPercent(double value)
    {
        // Takes a fraction, so 0.1234 becomes "12.34%"; the invariant culture keeps the decimal
        // point a period whatever the player's locale.
        return (value * 100).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }
    /// <summary>
    /// Maps a percentile choice to its whole-number percent; any value not listed maps to 0.
    /// </summary>
    public static int ToInt(PercentileChoice choice)
    {
        return choice switch
        {
            PercentileChoice.P10 => 10,
            PercentileChoice.P20 => 20,
            PercentileChoice.P30 => 30,
            PercentileChoice.P40 => 40,
            PercentileChoice.P60 => 60,
            PercentileChoice.P70 => 70,
            PercentileChoice.P80 => 80,
            PercentileChoice.P90 => 90,
            _ => 0,
        };
    }

    // Returns 'w' in ticks
    public static long HistogramBinWidth(IList<TimeTicks> sorted)
    {
        // Freedman–Diaconis width, 2·IQR·n^(-1/3), then capped at 10% of the fastest time and
        // floored at 170000 ticks; expects a non-empty ascending list. Example: n=8, Q1=1,000,000,
        // Q3=1,400,000 gives 400,000, capped to 100,000, then raised to 170000.
        double q1 = ComputePercentile(sorted, 25);
        double q3 = ComputePercentile(sorted, 75);

        double width = 2.0 * (q3 - q1) * Math.Pow(sorted.Count, -1.0 / 3.0);

        return (long)Math.Ceiling(Math.Max(Math.Min(sorted[0].Ticks * 0.1, width), 170000));
    }

    // Returns (min, max) as a percentage (0-100)
    public static (double Min, double Max) RelativeRange(IEnumerable<IList<TimeTicks>> sortedColumns)
    {
        // Each column is scaled to its own median, so rooms of very different length share one
        // percentage axis.
        double min = double.MaxValue;
        double max = double.MinValue;

        foreach (var col in sortedColumns)
        {
            if (col.Count == 0)
                continue;

            long median = ComputePercentile(col, 50).Ticks;
            // Skips a zero median, which would otherwise divide by zero.
            if (median == 0)
                continue;

            double minInCol = ((double)col[0].Ticks / median) * 100.0;
            double maxInCol = ((double)col[col.Count - 1].Ticks / median) * 100.0;

            min = Math.Min(min, minInCol);
            max = Math.Max(max, maxInCol);
        }

        // With no usable column the range falls back to 90..110, which the padding below widens to
        // 88..112.
        if (min == double.MaxValue) // No data
            (max, min) = (110, 90);

        // Add 10% margins
        double pad = Math.Max(1, (max - min) * 0.1);
        // Example: one column with median 100, fastest 90, slowest 130 gives 90..130%, pad max(1,
        // 4) = 4, result (86, 134); the lower bound never drops below 0.
        return (Math.Max(0, min - pad), max + pad);
    }

    /// <summary>
    /// Inclusive linear interpolation over the sorted values: index = p/100·(count−1). Example:
    /// five values at p=30 give index 1.2, so the result is v1 + 0.2·(v2−v1), rounded to whole
    /// ticks. Empty input gives zero and out-of-range percentiles are clamped to 0..100.
    /// </summary>
    public static TimeTicks ComputePercentile(IList<TimeTicks> sortedValues, int percent)
    {
        double percentile = percent;
        int count = sortedValues.Count;
        if (count == 0)
            return TimeTicks.Zero;
        if (count == 1)
            return sortedValues[0];

        percentile = Math.Max(0, Math.Min(100, percentile));

        // Index calculation (expanded as the interpolation as avoid
        // two math operations when it is not necessary)
        double index = (percentile / 100.0) * (count - 1);
        int lower = (int)Math.Floor(index);
        int upper = (int)Math.Ceiling(index);

        if (lower == upper)
            return sortedValues[lower];

        // Linear interpolation
        double frac = index - lower;
        return new TimeTicks((long)Math.Round(sortedValues[lower].Ticks + frac * (sortedValues[upper].Ticks - sortedValues[lower].Ticks)));
    }

    /// <summary>
    /// Least-squares slope of time against run number (runs numbered from 1), in ticks per run; a
    /// positive slope means times are rising over the session. Fewer than two values give zero.
    /// </summary>
    public static TimeTicks LinearRegression(IList<TimeTicks> values)
    {
        int n = values.Count;
        if (n <= 1)
            return TimeTicks.Zero;

        double sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0;
        for (int i = 0; i < n; i++)
        {
            double x = i + 1;
            double y = values[i].Ticks;
            sumX += x;
            sumY += y;
            sumXY += x * y;
            sumX2 += x * x;
        }

        double denominator = (n * sumX2 - sumX * sumX);
        if (denominator == 0)
            return TimeTicks.Zero;

        double slope = (n * sumXY - sumX * sumY) / denominator;

        return new TimeTicks((long)Math.Round(slope));
    }

    /// <summary>
    /// Sample standard deviation (divides by n−1) around the mean the caller passes in; fewer than
    /// two values give 0.
    /// </summary>
    public static double ComputeStdDev(IList<TimeTicks> values, double mean)
        => values.Count < 2
        ? 0
        : Math.Sqrt(values.Sum(t => Math.Pow((t.Ticks - mean), 2)) / (values.Count - 1));
    /// <summary>
    /// Median absolute deviation from the median, unscaled and rounded to whole ticks. Example: 10,
    /// 12, 20 has median 12, deviations 2, 0, 8, sorted 0, 2, 8, so the result is 2.
    /// </summary>
    public static TimeTicks ComputeMAD(IList<TimeTicks> sortedTimes)
    {
        if (sortedTimes == null || sortedTimes.Count == 0)
            return TimeTicks.Zero;

        double median = ComputePercentile(sortedTimes, 50).Ticks;
        List<double> absDeviations = [.. sortedTimes.Select(t => Math.Abs(t.Ticks - median)).OrderBy(d => d)];

        List<TimeTicks> val = [];
        val.AddRange(absDeviations.Select(t => new TimeTicks((long)Math.Round(t))));
        return ComputePercentile(val, 50);
    }

    /// <summary>
    /// Sarle's bimodality coefficient (g1²+1)/(g2 + 3(n−1)²/((n−2)(n−3))), built from population
    /// moments about the given mean; constant values (m2 = 0) return 0.
    /// </summary>
    public static double CalculateBC(List<TimeTicks> values, double mean)
    {
        int n = values.Count;
        double m2 = 0; // Moment 2
        double m3 = 0; // Moment 3
        double m4 = 0; // Moment 4

        foreach (var x in values)
        {
            double dev = x - mean;
            double d2 = dev * dev;
            m2 += d2;
            m3 += d2 * dev;
            m4 += d2 * d2;
        }

        m2 /= n;
        m3 /= n;
        m4 /= n;

        if (m2 == 0)
            return 0;

        // Components
        double skewness = m3 / Math.Pow(m2, 1.5);
        double kurtosis = (m4 / (m2 * m2)) - 3;

        // Formula Numerator: (g1^2 + 1)
        double numerator = (skewness * skewness) + 1;

        // Formula Denominator: g2 + (3(n-1)^2) / ((n-2)(n-3))
        double kurtosisAdjust = (3 * Math.Pow(n - 1, 2)) / ((n - 2) * (n - 3));
        double denominator = kurtosis + kurtosisAdjust;

        return numerator / denominator;
    }
    /// <summary>
    /// Reports whether the largest step between neighbouring sorted values exceeds 1.2 standard
    /// deviations; with fewer than two values the largest gap stays 0.
    /// </summary>
    public static bool DetectSignificantGap(List<TimeTicks> sortedValues, double sd)
    {
        double maxGap = 0;
        for (int i = 0; i < sortedValues.Count - 1; i++)
        {
            double gap = (double)sortedValues[i + 1] - (double)sortedValues[i];
            if (gap > maxGap)
                maxGap = gap;
        }

        // A gap of 120% of SD is a strong signal of a cluster split
        return maxGap > (sd * 1.2);
    }
    // ========================================================================
    // PEAK ANALYSIS (SPECIALIZED)
    // ========================================================================
    public struct PeakMetrics
    {
        /// <summary>
        /// Cluster centre, rounded to whole ticks.
        /// </summary>
        public TimeTicks Value;
        /// <summary>
        /// Share of all analysed runs assigned to this cluster, 0..1.
        /// </summary>
        public double Weight;
        public double Consistency; // 0.0 to 1.0
        public int RunCount;
    }

    public struct PeakReport
    {
        public bool IsBimodal;
        public bool NoDominantPeak;
        public PeakMetrics FastPeak;
        public PeakMetrics SlowPeak;
        public string Summary;
    }

    /// <summary>
    /// The caller supplies min, max, IQR and its own bimodality verdict; two peaks are reported
    /// only when that verdict agrees with the histogram having at least two local maxima.
    /// </summary>
    public static PeakReport GetFullPeakAnalysis(
        List<TimeTicks> times,
        TimeTicks min,
        TimeTicks max,
        TimeTicks iqr,
        bool bimodalDetected)
    {
        if (times == null || times.Count == 0)
            return new PeakReport();

        // 1. Reuse IQR and N for Bin Width
        double h = 2.0 * (double)iqr * Math.Pow(times.Count, -1.0 / 3.0);
        // Same width rule as HistogramBinWidth, but built from the IQR passed in.
        double binWidth = Math.Max(Math.Min((double)min * 0.1, h), 170000);

        double spread = (double)max - (double)min;
        // Bin count is clamped to 5..50, then the width is recomputed so the fastest time lands in
        // bin 0 and the slowest in the last bin. Example: spread 1,000,000 with width 170000 gives
        // ceil(5.88)+1 = 7 bins of about 166,667 ticks each.
        int binCount = (int)Math.Ceiling(spread / binWidth) + 1;
        binCount = Math.Clamp(binCount, 5, 50);
        double actualWidth = binCount > 1 ? (spread / (binCount - 1)) : 170000;

        // 2. Build Histogram
        int[] bins = new int[binCount];
        foreach (var t in times)
        {
            // With zero spread every run goes into bin 0.
            int idx = spread <= 0 ? 0 : (int)Math.Floor((double)(t - min) / actualWidth);
            bins[Math.Clamp(idx, 0, binCount - 1)]++;
        }

        // 3. Identify Local Maxima (Peaks)
        List<(int Index, int Count)> peaks = FindLocalMaxima(bins, times.Count);

        // 4. Contextual Summary Logic
        bool detected = bimodalDetected && peaks.Count >= 2;
        // No peak means no bin reached the 3% prominence threshold with strictly lower neighbours.
        bool noDominant = !detected && peaks.Count == 0;

        double fpVal, spVal;
        if (detected)
        {
            // Keeps the two tallest peaks, then orders them by bin so the first one is always the
            // faster time.
            var topTwo = peaks.OrderByDescending(p => p.Count).Take(2).OrderBy(p => p.Index).ToList();
            fpVal = GetRefinedPeak(topTwo[0].Index, bins, min, actualWidth);
            spVal = GetRefinedPeak(topTwo[1].Index, bins, min, actualWidth);
        }
        else if (noDominant)
        {
            // If outliers created a broad cluster but no true histogram peaks,
            // return default { 0, 0, 0 } so Export shows '-'.
            fpVal = spVal = 0;
        }
        else
        {
            // Standard unimodal peak finding
            var top = peaks.OrderByDescending(p => p.Count).First();
            // A single peak is stored as both fast and slow value, so the split below puts every
            // run in the fast cluster.
            fpVal = spVal = GetRefinedPeak(top.Index, bins, min, actualWidth);
        }

        // 5. Build Peak Metrics
        List<double> fastWork = [];
        List<double> slowWork = [];
        foreach (var t in times)
        {
            // Each run goes to the nearer peak, and ties go to the fast cluster.
            if (!detected || Math.Abs(t - fpVal) <= Math.Abs(t - spVal))
                fastWork.Add(t);
            else
                slowWork.Add(t);
        }

        var report = new PeakReport
        {
            IsBimodal = detected,
            NoDominantPeak = noDominant,
            FastPeak = noDominant ? default : CreatePeakMetrics(fastWork, fpVal, times.Count),
            SlowPeak = !detected ? default : CreatePeakMetrics(slowWork, spVal, times.Count),
        };

        // Safety: If one Peak has ~0 weight, it's not bimodal
        double MinWeight = 0.05;
        // A cluster holding under 5% of runs cancels the bimodal result, and the heavier cluster
        // is copied into both peaks.
        if (report.IsBimodal && (report.FastPeak.Weight < MinWeight || report.SlowPeak.Weight < MinWeight))
        {
            report.IsBimodal = false;
            var dominant = report.FastPeak.Weight >= report.SlowPeak.Weight ? report.FastPeak : report.SlowPeak;
            report.FastPeak = report.SlowPeak = dominant;
        }

        report.Summary = GenerateNarrative(report);
        return report;
    }

    /// <summary>
    /// A bin counts as a peak when it holds at least 3% of all runs and is strictly higher than the
    /// bins on both sides of its plateau; the array ends count as lower than anything. Example:
    /// bins [0,4,4,1] give one peak at index (1+2)/2 = 1.
    /// </summary>
    private static List<(int, int)> FindLocalMaxima(int[] bins, int totalCount)
    {
        var peaks = new List<(int, int)>();
        double prominenceThreshold = totalCount * 0.03;

        for (int i = 0; i < bins.Length; i++)
        {
            if (bins[i] < prominenceThreshold)
                continue;

            int left = (i == 0) ? int.MinValue : bins[i - 1];
            if (bins[i] <= left)
                continue;

            int j = i;
            while (j < bins.Length - 1 && bins[j + 1] == bins[i])
                j++;

            int right = (j == bins.Length - 1) ? int.MinValue : bins[j + 1];
            if (bins[i] > right)
            {
                peaks.Add(((i + j) / 2, bins[i]));
                // Moves past a plateau that was accepted; a rejected plateau is not skipped, but
                // its later bins fail the left-neighbour test.
                i = j; // Skip plateau
            }
        }
        return peaks;
    }

    /// <summary>
    /// Uses the count-weighted mean bin index of the peak and its neighbours and converts it to a
    /// time. Example: bins [2,6,2] around index 1 give a mean index of 1.0, so the result is min +
    /// 1.5·width.
    /// </summary>
    private static double GetRefinedPeak(int index, int[] bins, double min, double width)
    {
        // Simple weighted mean of the peak bin and its immediate neighbors
        double massWeight = bins[index];
        double weightedSum = (double)index * bins[index];

        if (index > 0)
        {
            massWeight += bins[index - 1];
            weightedSum += (index - 1) * bins[index - 1];
        }
        if (index < bins.Length - 1)
        {
            massWeight += bins[index + 1];
            weightedSum += (index + 1) * bins[index + 1];
        }

        return min + ((weightedSum / massWeight) + 0.5) * width; // +0.5 to center in bin
    }

    /// <summary>
    /// Consistency is exp(−50·e²), where e is the cluster's RMS distance from the peak divided by
    /// the peak time: e = 0.05 gives about 0.88, e = 0.1 gives about 0.61. An empty cluster returns
    /// all zeros.
    /// </summary>
    private static PeakMetrics CreatePeakMetrics(List<double> cluster, double peakValue, int totalCount)
    {
        if (cluster.Count == 0)
            return new PeakMetrics();

        double avgError = Math.Sqrt(cluster.Average(t => Math.Pow(t - peakValue, 2))) / peakValue;
        double consistency = Math.Exp(-50 * Math.Pow(avgError, 2));

        return new PeakMetrics
        {
            Value = new TimeTicks((long)Math.Round(peakValue)),
            Weight = (double)cluster.Count / totalCount,
            Consistency = consistency,
            RunCount = cluster.Count
        };
    }

    private static string GenerateNarrative(PeakReport report)
    {
        if (report.NoDominantPeak)
            return "No dominant peak detected.";

        if (!report.IsBimodal)
            return $"Single peak at {report.FastPeak.Value}.";

        // The fast peak comes from the lower bin, so the loss is the backup peak minus the fast
        // peak.
        TimeTicks loss = report.SlowPeak.Value - report.FastPeak.Value;
        return $"Bimodal Detected. Fast: {report.FastPeak.Value} ({FormatPercent(report.FastPeak.Weight)} weight {FormatPercent(report.FastPeak.Consistency)} consistency). " +
               $"Backup: {report.SlowPeak.Value} ({FormatPercent(report.SlowPeak.Weight)} weight {FormatPercent(report.SlowPeak.Consistency)} consistency). Time loss: +{loss}.";
    }

    // ---------------------------
    // Segment Logic
    // ---------------------------
    public static List<TimeTicks> SortedSegmentValues(PracticeSession session, MetricContext context) =>
        context.GetOrCompute("segment_values_sorted", () => session.GetSegmentTimes().OrderBy(t => t).ToList());

    /// <summary>
    /// Averages the session's raw segment times rather than the sorted list; the result is the
    /// same.
    /// </summary>
    public static double SegmentAverage(PracticeSession session, MetricContext context) =>
        context.GetOrCompute("avg_segment", () => session.GetSegmentTimes().Average(t => t.Ticks));

    public static double SegmentStdDev(PracticeSession session, MetricContext context) =>
        context.GetOrCompute("std_segment", () => ComputeStdDev(session.GetSegmentTimes().ToList(), SegmentAverage(session, context)));

    public static TimeTicks SegmentMedian(PracticeSession session, MetricContext context) =>
        context.GetOrCompute("med_segment", () => ComputePercentile(SortedSegmentValues(session, context), 50));

    public static TimeTicks SegmentMAD(PracticeSession session, MetricContext context) =>
        context.GetOrCompute("mad_segment", () => ComputeMAD(SortedSegmentValues(session, context)));

    public static TimeTicks SegmentQ1(PracticeSession session, MetricContext context) =>
        context.GetOrCompute("q1_segment", () => ComputePercentile(SortedSegmentValues(session, context), 25));

    public static TimeTicks SegmentQ3(PracticeSession session, MetricContext context) =>
        context.GetOrCompute("q3_segment", () => ComputePercentile(SortedSegmentValues(session, context), 75));

    /// <summary>
    /// Indexes the sorted list directly, so it expects at least one segment time, which
    /// HasSegmentTimes reports.
    /// </summary>
    public static TimeTicks SegmentMin(PracticeSession session, MetricContext context) =>
        context.GetOrCompute("min_segment", () => SortedSegmentValues(session, context)[0]);

    public static TimeTicks SegmentMax(PracticeSession session, MetricContext context) =>
        context.GetOrCompute("max_segment", () => SortedSegmentValues(session, context)[^1]);

    /// <summary>
    /// MAD divided by the median, giving a spread that does not depend on segment length.
    /// </summary>
    public static double SegmentRelativeMAD(PracticeSession session, MetricContext context) =>
        context.GetOrCompute("relmad_segment", () => (double)SegmentMAD(session, context) / (double)SegmentMedian(session, context));

    public static double SegmentCV(PracticeSession session, MetricContext context) =>
        context.GetOrCompute("cv_segment", () => SegmentStdDev(session, context) / SegmentAverage(session, context));

    /// <summary>
    /// Fraction of all attempts that ended without finishing.
    /// </summary>
    public static double SegmentResetRate(PracticeSession session, MetricContext context) =>
        context.GetOrCompute("resetRate_segment", () => (double)session.TotalDnfs / session.TotalAttempts);

    // ---------------------------
    // Room Logic
    // ---------------------------
    public static RoomStats RoomStatsOf(PracticeSession session, MetricContext context)
        => context.GetOrCompute("room_stats", () => RoomStats.Of(session, session.RoomCount));

    /// <summary>
    /// Each room caches under keys that embed its index, so rooms never share entries.
    /// </summary>
    public static List<TimeTicks> SortedRoomValues(PracticeSession session, MetricContext context, int r) =>
        context.GetOrCompute($"room_{r}_values_sorted", () => session.GetRoomTimes(r).OrderBy(t => t).ToList());

    public static double RoomAverage(PracticeSession session, MetricContext context, int r) =>
        context.GetOrCompute($"avg_room_{r}", () => SortedRoomValues(session, context, r).Average(t => t.Ticks));

    public static double RoomStdDev(PracticeSession session, MetricContext context, int r) =>
        context.GetOrCompute($"std_room_{r}", () => ComputeStdDev(SortedRoomValues(session, context, r), RoomAverage(session, context, r)));

    public static TimeTicks RoomMedian(PracticeSession session, MetricContext context, int r) =>
        context.GetOrCompute($"med_room_{r}", () => ComputePercentile(SortedRoomValues(session, context, r), 50));

    public static TimeTicks RoomMAD(PracticeSession session, MetricContext context, int r) =>
        context.GetOrCompute($"mad_room_{r}", () => ComputeMAD(SortedRoomValues(session, context, r)));

    public static TimeTicks RoomQ1(PracticeSession session, MetricContext context, int r) =>
        context.GetOrCompute($"q1_room_{r}", () => ComputePercentile(SortedRoomValues(session, context, r), 25));

    public static TimeTicks RoomQ3(PracticeSession session, MetricContext context, int r) =>
        context.GetOrCompute($"q3_room_{r}", () => ComputePercentile(SortedRoomValues(session, context, r), 75));

    public static TimeTicks RoomMin(PracticeSession session, MetricContext context, int r) =>
        context.GetOrCompute($"min_room_{r}", () => SortedRoomValues(session, context, r)[0]);

    public static TimeTicks RoomMax(PracticeSession session, MetricContext context, int r) =>
        context.GetOrCompute($"max_room_{r}", () => SortedRoomValues(session, context, r)[^1]);

    public static double RoomRelativeMAD(PracticeSession session, MetricContext context, int r) =>
        context.GetOrCompute($"relmad_room_{r}", () => (double)RoomMAD(session, context, r) / (double)RoomMedian(session, context, r));

    /// <summary>
    /// Standard deviation divided by the mean for room r, reusing both cached values.
    /// </summary>
    public static double RoomCV(PracticeSession session, MetricContext context, int r) =>
        context.GetOrCompute($"cv_room_{r}", () => RoomStdDev(session, context, r) / RoomAverage(session, context, r));

    /// <summary>
    /// Uses 0 for a room missing from either dictionary.
    /// </summary>
    public static double RoomResetRate(PracticeSession session, MetricContext context, int r) =>
        context.GetOrCompute($"resetRate_room_{r}", () =>
            (double)session.DnfPerRoom.GetValueOrDefault(r) /
            session.TotalAttemptsPerRoom.GetValueOrDefault(r));

    /// <summary>
    /// When not exporting, returns an empty list sized for the rooms, so the overlay gets no
    /// per-room values. Otherwise a room with fewer than minCount times gets defaultValue, and the
    /// rest get computeValue(room index, sorted times).
    /// </summary>
    public static List<string> ComputeRoomValues(
        bool isExport,
        PracticeSession session,
        MetricContext context,
        Func<int, List<TimeTicks>, string> computeValue,
        int minCount = 1,
        string defaultValue = NoData)
    {
        int numRooms = session.RoomCount;
        var values = new List<string>(numRooms);

        if (!isExport)
            return values;

        for (int r = 0; r < numRooms; r++)
        {
            var sorted = SortedRoomValues(session, context, r);
            values.Add(sorted.Count < minCount ? defaultValue : computeValue(r, sorted));
        }

        return values;
    }

    // Computes the Pearson correlation coefficient for two aligned lists
    public static double CalculatePearson(List<double> x, List<double> y)
    {
        int n = x.Count;
        double meanX = x.Average();
        double meanY = y.Average();

        double numerator = 0;
        double sumSqX = 0;
        double sumSqY = 0;

        for (int i = 0; i < n; i++)
        {
            double dX = x[i] - meanX;
            double dY = y[i] - meanY;
            numerator += (dX * dY);
            sumSqX += (dX * dX);
            sumSqY += (dY * dY);
        }

        double denominator = Math.Sqrt(sumSqX * sumSqY);
        return denominator == 0 ? 0 : numerator / denominator;
    }
}
