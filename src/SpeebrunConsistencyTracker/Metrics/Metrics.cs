/*
 * The compute functions MetricTable names. Each gives the segment value and, for an export, one
 * value per room, built from MetricHelper's cached helpers; "-" stands where there is no data.
 * Times read as m:ss.fff, rates as percentages and counts as whole numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;
using static Celeste.Mod.SpeebrunConsistencyTracker.Metrics.MetricHelper;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Metrics;

public static class Metrics
{
    private static string Time(double ticks) => new TimeTicks((long)Math.Round(ticks)).ToString();

    /// <summary>The segment value from the sorted segment times (when there are at least minCount), and each
    /// room's value from its sorted times.</summary>
    private static MetricResult Of(PracticeSession session, MetricContext context, bool isExport,
        Func<string> segment, Func<int, List<TimeTicks>, string> room, int minCount = 1)
        => new(SortedSegmentValues(session, context).Count < minCount ? NoData : segment(),
            ComputeRoomValues(isExport, session, context, room, minCount));

    // ---------------------------
    // Times
    // ---------------------------
    public static MetricResult Average(PracticeSession session, MetricContext context, bool isExport) =>
        Of(session, context, isExport, () => Time(SegmentAverage(session, context)), (r, _) => Time(RoomAverage(session, context, r)));

    public static MetricResult Median(PracticeSession session, MetricContext context, bool isExport) =>
        Of(session, context, isExport, () => SegmentMedian(session, context).ToString(), (r, _) => RoomMedian(session, context, r).ToString());

    public static MetricResult Best(PracticeSession session, MetricContext context, bool isExport) =>
        Of(session, context, isExport, () => SegmentMin(session, context).ToString(), (r, _) => RoomMin(session, context, r).ToString());

    public static MetricResult Worst(PracticeSession session, MetricContext context, bool isExport) =>
        Of(session, context, isExport, () => SegmentMax(session, context).ToString(), (r, _) => RoomMax(session, context, r).ToString());

    public static MetricResult Percentile(PracticeSession session, MetricContext context, bool isExport)
    {
        int percent = ToInt(SpeebrunConsistencyTrackerModule.Settings.PercentileValue);
        return Of(session, context, isExport, () => ComputePercentile(SortedSegmentValues(session, context), percent).ToString(),
            (_, sorted) => ComputePercentile(sorted, percent).ToString());
    }

    /// <summary>The sum of every room's best time, once each room has one; per room, that best.</summary>
    public static MetricResult SumOfBest(PracticeSession session, MetricContext context, bool isExport)
    {
        RoomStats stats = RoomStatsOf(session, context);
        string sob = stats.HasTime.Length > 0 && stats.HasTime.All(h => h) ? new TimeTicks(stats.Bests.Sum()).ToString() : NoData;
        return new(sob, ComputeRoomValues(isExport, session, context, (r, _) => RoomMin(session, context, r).ToString()));
    }

    /// <summary>Per room, the best time at which an attempt got through it from the start (the best split); for the
    /// segment, the best segment time.</summary>
    public static MetricResult BestSplit(PracticeSession session, MetricContext context, bool isExport) =>
        Of(session, context, isExport, () => SegmentMin(session, context).ToString(), (r, _) =>
        {
            long best = long.MaxValue;
            for (int attempt = 0; attempt < session.AttemptCount; attempt++)
            {
                if (session.ContiguousCount(attempt) > r)
                    best = Math.Min(best, TrajectoryBaselines.TimesOf(session, attempt, r + 1).Sum());
            }
            return new TimeTicks(best).ToString();
        });

    // ---------------------------
    // Spread
    // ---------------------------
    public static MetricResult StdDev(PracticeSession session, MetricContext context, bool isExport) =>
        Of(session, context, isExport, () => Time(SegmentStdDev(session, context)), (r, _) => Time(RoomStdDev(session, context, r)), 2);

    public static MetricResult CoefVariation(PracticeSession session, MetricContext context, bool isExport) =>
        Of(session, context, isExport, () => FormatPercent(SegmentCV(session, context)), (r, _) => FormatPercent(RoomCV(session, context, r)), 2);

    public static MetricResult MedianAbsoluteDeviation(PracticeSession session, MetricContext context, bool isExport) =>
        Of(session, context, isExport, () => SegmentMAD(session, context).ToString(), (r, _) => RoomMAD(session, context, r).ToString(), 2);

    public static MetricResult RelativeMAD(PracticeSession session, MetricContext context, bool isExport) =>
        Of(session, context, isExport, () => FormatPercent(SegmentRelativeMAD(session, context)), (r, _) => FormatPercent(RoomRelativeMAD(session, context, r)), 2);

    public static MetricResult InterquartileRange(PracticeSession session, MetricContext context, bool isExport) =>
        Of(session, context, isExport, () => (SegmentQ3(session, context) - SegmentQ1(session, context)).ToString(),
            (r, _) => (RoomQ3(session, context, r) - RoomQ1(session, context, r)).ToString(), 2);

    /// <summary>The least-squares change per run, in run order: negative while times improve.</summary>
    public static MetricResult TrendSlope(PracticeSession session, MetricContext context, bool isExport) =>
        Of(session, context, isExport, () => LinearRegression(session.GetSegmentTimes()).ToString(),
            (r, _) => LinearRegression(session.GetRoomTimes(r)).ToString(), 2);

    // ---------------------------
    // Runs
    // ---------------------------
    /// <summary>The share of attempts that finished the segment within the target time.</summary>
    public static MetricResult SuccessRate(PracticeSession session, MetricContext context, bool isExport)
    {
        long target = SpeebrunConsistencyTrackerModule.Settings.GetTargetTime().Ticks;
        string rate = session.TotalAttempts == 0 || target <= 0
            ? NoData
            : FormatPercent((double)SortedSegmentValues(session, context).Count(t => t.Ticks <= target) / session.TotalAttempts);
        return new(rate, isExport ? NoDataPerRoom(session.RoomCount) : []);
    }

    public static MetricResult TotalRunCount(PracticeSession session, MetricContext context, bool isExport) =>
        Counts(session, isExport, session.TotalAttempts, session.TotalAttemptsPerRoom);

    public static MetricResult CompletedRunCount(PracticeSession session, MetricContext context, bool isExport) =>
        new(SortedSegmentValues(session, context).Count.ToString(CultureInfo.InvariantCulture),
            ComputeRoomValues(isExport, session, context, (_, sorted) => sorted.Count.ToString(CultureInfo.InvariantCulture), 0));

    public static MetricResult DnfCount(PracticeSession session, MetricContext context, bool isExport) =>
        Counts(session, isExport, session.TotalDnfs, session.DnfPerRoom);

    private static MetricResult Counts(PracticeSession session, bool isExport, int total, Dictionary<int, int> perRoom) =>
        new(total.ToString(CultureInfo.InvariantCulture), isExport
            ? [.. Enumerable.Range(0, session.RoomCount).Select(r => perRoom.GetValueOrDefault(r).ToString(CultureInfo.InvariantCulture))]
            : []);

    /// <summary>The share of attempts that ended in a reset; per room, of the attempts that entered it.</summary>
    public static MetricResult ResetRate(PracticeSession session, MetricContext context, bool isExport) =>
        new(session.TotalAttempts == 0 ? NoData : FormatPercent(SegmentResetRate(session, context)), isExport
            ? [.. Enumerable.Range(0, session.RoomCount).Select(r =>
                session.TotalAttemptsPerRoom.ContainsKey(r) ? FormatPercent(RoomResetRate(session, context, r)) : NoData)]
            : []);

    /// <summary>Per room, its part of all the resets.</summary>
    public static MetricResult ResetShare(PracticeSession session, MetricContext context, bool isExport) =>
        new(NoData, isExport
            ? [.. Enumerable.Range(0, session.RoomCount).Select(r =>
                session.TotalDnfs == 0 ? NoData : FormatPercent((double)session.DnfPerRoom.GetValueOrDefault(r) / session.TotalDnfs))]
            : []);

    /// <summary>The share of runs after the first that beat every earlier one (a gold), in run order.</summary>
    public static MetricResult GoldRate(PracticeSession session, MetricContext context, bool isExport) =>
        Of(session, context, isExport, () => Golds(session.GetSegmentTimes()), (r, _) => Golds(session.GetRoomTimes(r)), 2);

    private static string Golds(List<TimeTicks> inRunOrder)
    {
        int golds = 0;
        for (int i = 1; i < inRunOrder.Count; i++)
        {
            if (inRunOrder.Take(i).All(earlier => inRunOrder[i] < earlier))
                golds++;
        }
        return FormatPercent((double)golds / (inRunOrder.Count - 1));
    }

    // ---------------------------
    // Export only
    // ---------------------------
    /// <summary>Per room, how its time goes with the next room's (Pearson's r over the attempts that completed
    /// both); the last room has no next.</summary>
    public static MetricResult RoomDependency(PracticeSession session, MetricContext context, bool isExport)
    {
        List<string> values = [];
        for (int r = 0; isExport && r < session.RoomCount; r++)
        {
            List<double> x = [], y = [];
            for (int attempt = 0; r + 1 < session.RoomCount && attempt < session.AttemptCount; attempt++)
            {
                if (session.GetCell(attempt, r).HasTime && session.GetCell(attempt, r + 1).HasTime)
                {
                    x.Add(session.GetCell(attempt, r).Time);
                    y.Add(session.GetCell(attempt, r + 1).Time);
                }
            }
            values.Add(x.Count < 3 ? NoData : CalculatePearson(x, y).ToString("0.00", CultureInfo.InvariantCulture));
        }
        return new(NoData, values);
    }

    /// <summary>Whether the times gather around one peak or split into a fast and a backup cluster.</summary>
    public static MetricResult MultimodalTest(PracticeSession session, MetricContext context, bool isExport) =>
        Of(session, context, isExport, () => PeakSummary(SortedSegmentValues(session, context)), (_, sorted) => PeakSummary(sorted), 4);

    private static string PeakSummary(List<TimeTicks> sorted)
    {
        double mean = sorted.Average(t => t.Ticks);
        double sd = ComputeStdDev(sorted, mean);
        // Sarle's coefficient above 5/9 suggests more than one mode.
        bool bimodal = CalculateBC(sorted, mean) > 5.0 / 9.0 || DetectSignificantGap(sorted, sd);
        TimeTicks iqr = ComputePercentile(sorted, 75) - ComputePercentile(sorted, 25);
        return GetFullPeakAnalysis(sorted, sorted[0], sorted[^1], iqr, bimodal).Summary;
    }
}
