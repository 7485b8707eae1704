/*
 * Reads a TrajectoryModel against the rooms the chart shows. Recompute takes one hidden flag per
 * room and sets the last visible room, the reference time through it, the best attempt there, which
 * highlighted lines reach it or coincide, and the widest deviations either way over the visible
 * rooms. Hidden rooms keep their time in every running value; they only lose their point.
 */
using System;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Metrics;

/// <summary>
/// The model as far as the visible rooms go.
/// </summary>
internal sealed class TrajectoryScope(TrajectoryModel model)
{
    /// <summary>The last room not hidden, or -1 when every room is.</summary>
    public int LastVisibleRoom { get; private set; } = -1;

    /// <summary>The reference time from the start through the last visible room.</summary>
    public long RoomReferenceSum { get; private set; }

    /// <summary>The attempt furthest along the visible rooms, and among those the one furthest
    /// ahead there; the first attempt when no attempt reached a visible room.</summary>
    public int BestIdx { get; private set; }

    /// <summary>The best attempt got through the last visible room.</summary>
    public bool AnyCompleted { get; private set; }

    public bool LastReachesEnd { get; private set; }
    public bool SobReachesEnd { get; private set; }

    /// <summary>The sum of best runs through the best attempt's every visible point.</summary>
    public bool SobIsBest { get; private set; }

    public LineCoincidence Coincidence { get; private set; }

    /// <summary>How far ahead (as a positive number) and how far behind any visible point goes;
    /// 0 when none goes that way.</summary>
    public long MaxUpwardDeviation { get; private set; }
    public long MaxDownwardDeviation { get; private set; }

    public void Recompute(bool[] hidden)
    {
        var attempts = model.Attempts;
        LastVisibleRoom = Array.LastIndexOf(hidden, false);
        RoomReferenceSum = 0;
        for (int room = 0; room <= LastVisibleRoom; room++)
            RoomReferenceSum += model.RoomReference[room];

        MaxUpwardDeviation = MaxDownwardDeviation = 0;
        Extend(model.SobLine, hidden);
        BestIdx = 0;
        int bestEnd = -1;
        for (int i = 0; i < attempts.Count; i++)
        {
            int end = Extend(attempts[i], hidden);
            // Further along wins; at the same room the lower deviation, the earlier attempt on ties.
            if (end > bestEnd || (end >= 0 && end == bestEnd
                && attempts[i].CumulativeDeviations[end] < attempts[BestIdx].CumulativeDeviations[end]))
            {
                BestIdx = i;
                bestEnd = end;
            }
        }

        AnyCompleted = LastVisibleRoom >= 0 && bestEnd == LastVisibleRoom;
        LastReachesEnd = attempts.Count > 0 && Reaches(attempts[^1]);
        SobReachesEnd = Reaches(model.SobLine);
        SobIsBest = AnyCompleted && SobReachesEnd;
        for (int room = 0; SobIsBest && room <= LastVisibleRoom; room++)
            SobIsBest = hidden[room]
                || model.SobLine.CumulativeDeviations[room] == attempts[BestIdx].CumulativeDeviations[room];

        bool lastIsBest = AnyCompleted && BestIdx == attempts.Count - 1;
        Coincidence = SobIsBest
            ? lastIsBest ? LineCoincidence.AllThree : LineCoincidence.SobIsBest
            : lastIsBest ? LineCoincidence.LastIsBest : LineCoincidence.Neither;
    }

    private bool Reaches(AttemptLine line) => LastVisibleRoom >= 0 && line.RoomsCompleted > LastVisibleRoom;

    /// <summary>Widens the extents by the line's visible points, and returns the last visible room it
    /// reached, or -1.</summary>
    private int Extend(AttemptLine line, bool[] hidden)
    {
        int end = -1;
        for (int room = 0; room < line.RoomsCompleted && room <= LastVisibleRoom; room++)
        {
            if (hidden[room]) continue;
            long deviation = line.CumulativeDeviations[room];
            MaxUpwardDeviation = Math.Max(MaxUpwardDeviation, -deviation);
            MaxDownwardDeviation = Math.Max(MaxDownwardDeviation, deviation);
            end = room;
        }
        return end;
    }
}
