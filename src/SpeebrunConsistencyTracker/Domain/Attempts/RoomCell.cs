/*
 * One room of one attempt: its state and, when completed, its time.
 */
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Domain.Attempts;

public readonly record struct RoomCell(RoomCellState State, TimeTicks Time)
{
    /// <summary>
    /// Only a completed room has a time; a DNF, deleted or unreached room reads its time as zero.
    /// </summary>
    public bool HasTime => State == RoomCellState.Completed;
}
