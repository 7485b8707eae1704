/*
 * Computes one room's comparison between a main attempt, a comparison attempt (or the model's
 * reference times) and the best other attempt. At builds every field from per-room times and
 * cumulative deviations, using TimeOf for single rooms and Running for sums from room 0.
 */
namespace Celeste.Mod.SpeebrunConsistencyTracker.Metrics;

/// <summary>
/// Time deltas for one room between a main attempt line, a comparison
/// line (or the model's reference room times when there is none), and the
/// best among the other attempts.
/// </summary>
internal readonly record struct TrajectoryComparison(
    long MainRoom,
    long MainRunning,
    bool HasBest,
    long VsBest,
    bool CompReaches,
    long CompRoom,
    long CompRunning,
    long CumulDelta,
    bool RoomKnown,
    long RoomDelta)
{
    /// <summary>
    /// Builds the comparison for <c>room</c>. A <c>null</c> line stands for
    /// the model's reference room times.
    /// </summary>
    public static TrajectoryComparison At(
        TrajectoryModel model,
        AttemptLine main,
        AttemptLine? comp,
        int[] bestAmongOthers,
        int room)
    {
        long mainRoom = TimeOf(model, main, room);
        // A null main line falls back to reference times for room values and counts its cumulative
        // deviation as zero.
        long mainCumul = main is null ? 0L : main.CumulativeDeviations[room];

        // Cross-attempt best by per-room cumulative deviation.
        int bestAttempt = room < bestAmongOthers.Length ? bestAmongOthers[room] : -1;
        bool hasBest = bestAttempt >= 0;
        // Negative means main is below the best: main 120 against best 150 gives -30.
        long vsBest = bestAttempt >= 0
            ? mainCumul - model.Attempts[bestAttempt].CumulativeDeviations[room]
            : 0L;

        // Without a comparison line the reference room times are used.
        bool compReaches = comp is null || room < comp.RoomsCompleted;
        // Comparison rooms past RoomsCompleted yield zeros: with 3 completed, room 3 is out of
        // reach.
        long compRoom = compReaches ? TimeOf(model, comp, room) : 0L;
        long compCumul = comp is not null && compReaches
            ? comp.CumulativeDeviations[room]
            : 0L;
        // With a real comparison line, a zero room time counts as unknown.
        bool roomKnown = comp is null || compRoom > 0L;

        return new TrajectoryComparison
        {
            MainRoom = mainRoom,
            MainRunning = Running(model, main, room),
            HasBest = hasBest,
            VsBest = vsBest,
            CompReaches = compReaches,
            CompRoom = compRoom,
            CompRunning = compReaches ? Running(model, comp, room) : 0L,
            CumulDelta = mainCumul - compCumul,
            RoomKnown = roomKnown,
            RoomDelta = mainRoom - compRoom,
        };
    }

    private static long TimeOf(TrajectoryModel model, AttemptLine? line, int room) =>
        line is null ? model.RoomReference[room] : line.RoomTimes[room];

    private static long Running(TrajectoryModel model, AttemptLine? line, int room)
    {
        long sum = 0L;
        // Inclusive of room, so times 10, 20, 30 give 60 at room 2.
        for (int r = 0; r <= room; r++) sum += TimeOf(model, line, r);
        return sum;
    }
}
