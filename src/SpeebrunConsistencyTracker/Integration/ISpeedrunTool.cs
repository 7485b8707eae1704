/*
 * Contract for reading the speedrun timer's room timing, split count, end-point status, room name
 * and slot name, and for exporting room times and showing popups.
 */
using Monocle;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Integration;

public interface ISpeedrunTool
{
    bool Available { get; }
    string UnavailableReason { get; }
    RoomTimerMode TimerType { get; }
    int NumberOfRooms { get; }
    long CurrentRoomTime { get; }    
    bool TimerCompleted { get; }
    int SplitCount { get; }
    bool EndPointExists { get; }
    bool ReachedRoomIdEndPoint { get; }

    string RoomName { get; }
    bool LevelCompleted { get; }
    string SlotName { get; }
    void ExportRoomTimes();
    void Popup(string message);
}
