namespace Celeste.Mod.SpeebrunConsistencyTracker.Metrics;

/// <summary>
/// One attempt's per-room cumulative deviations and room times, the number
/// of rooms it completed, and its chronological index.
/// </summary>
public sealed record AttemptLine(
    long[] CumulativeDeviations,
    long[] RoomTimes,
    int RoomsCompleted,
    int ChronologicalIndex);
