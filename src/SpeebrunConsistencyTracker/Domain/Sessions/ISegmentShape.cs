/*
 * Describes a segment as a run of RoomCount rooms starting at StartRoomIndex.
 */
namespace Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;

public interface ISegmentShape
{
    int StartRoomIndex { get; }
    int RoomCount { get; }
}
