/*
 * The states one room can have in one attempt, stored as a single byte.
 */
namespace Celeste.Mod.SpeebrunConsistencyTracker.Domain.Attempts;

public enum RoomCellState : byte
{
    NotReached = 0,
    Completed = 1,
    DNF = 2,
    Deleted = 3,
}
