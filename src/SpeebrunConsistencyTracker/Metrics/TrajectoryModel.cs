/*
 * Builds what the trajectory chart plots from a session: each room's reference time for the chosen
 * baseline, one AttemptLine per attempt that completed its first room, and the sum-of-best line,
 * every deviation running against those reference times. With no completed run the best-run
 * baseline falls back to the average, and Baseline says which one is in force.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Metrics;

/// <summary>
/// The attempts of a session as running deviations against a reference: the per-room average, the
/// best run, or the per-room bests.
/// </summary>
internal sealed class TrajectoryModel(IReadOnlyList<AttemptLine> attempts, TrajectoryBaseline baseline,
    long[] roomReference, AttemptLine sobLine)
{
    /// <summary>In attempt order; an attempt that completed no room has no line.</summary>
    public IReadOnlyList<AttemptLine> Attempts { get; } = attempts;

    /// <summary>The baseline the deviations are measured from, which may differ from the one asked for.</summary>
    public TrajectoryBaseline Baseline { get; } = baseline;

    /// <summary>Each room's reference time; a room nobody completed reads 0.</summary>
    public long[] RoomReference { get; } = roomReference;

    /// <summary>Each room's best time, as far as every room before it has one.</summary>
    public AttemptLine SobLine { get; } = sobLine;

    public static TrajectoryModel Build(PracticeSession session, int rooms, TrajectoryBaseline baseline)
    {
        RoomStats stats = RoomStats.Of(session, rooms);
        int[] contiguous = TrajectoryBaselines.Contiguous(session);
        int best = TrajectoryBaselines.BestRun(session, contiguous, rooms);
        // Without a completed run there is no best run to measure from, so the average stands in.
        if (baseline == TrajectoryBaseline.BestRun && best < 0)
            baseline = TrajectoryBaseline.Average;
        long[] reference = baseline switch
        {
            TrajectoryBaseline.BestRun => TrajectoryBaselines.TimesOf(session, best, rooms),
            TrajectoryBaseline.SumOfBest => stats.Bests,
            _ => stats.Averages,
        };

        var lines = new List<AttemptLine>();
        for (int attempt = 0; attempt < contiguous.Length; attempt++)
        {
            // Run numbers count from 1 and keep counting over the attempts left out.
            if (contiguous[attempt] > 0)
                lines.Add(Line(TrajectoryBaselines.TimesOf(session, attempt, rooms), contiguous[attempt], reference, attempt + 1));
        }

        // The sum of best stops at the first room nobody completed.
        int sobRooms = Array.IndexOf(stats.HasTime, false);
        return new TrajectoryModel(lines, baseline, reference,
            Line(stats.Bests, sobRooms < 0 ? rooms : sobRooms, reference, 0));
    }

    /// <summary>Per room, the index of the attempt other than <c>excluded</c> with the lowest
    /// running time through that room; -1 where no other attempt completed it.</summary>
    public int[] BestAmongOthers(int excluded)
    {
        int[] best = new int[RoomReference.Length];
        for (int room = 0; room < best.Length; room++)
        {
            best[room] = -1;
            for (int i = 0; i < Attempts.Count; i++)
            {
                // The strict comparison keeps the earliest attempt on ties.
                if (i != excluded && room < Attempts[i].RoomsCompleted && (best[room] < 0
                    || Attempts[i].CumulativeDeviations[room] < Attempts[best[room]].CumulativeDeviations[room]))
                    best[room] = i;
            }
        }
        return best;
    }

    /// <summary>The line's running deviation at the end of <c>room</c>, which it completed.</summary>
    public static long DevAtRoom(AttemptLine line, int room) => line.CumulativeDeviations[room];

    /// <summary>Deviations sum over the completed rooms only; the rooms after them read 0.</summary>
    private static AttemptLine Line(long[] times, int completed, long[] reference, int index)
    {
        long[] deviations = new long[times.Length];
        long sum = 0;
        for (int room = 0; room < completed; room++)
            deviations[room] = sum += times[room] - reference[room];
        return new AttemptLine(deviations, times, completed, index);
    }
}
