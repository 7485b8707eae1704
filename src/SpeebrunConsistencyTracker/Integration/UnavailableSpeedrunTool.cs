/*
 * A null-object ISpeedrunTool used whenever SpeedrunTool cannot be used. Every reading is a
 * neutral default such as 0, false, null or Off, and only the reason carries information.
 */
namespace Celeste.Mod.SpeebrunConsistencyTracker.Integration;

internal sealed class UnavailableSpeedrunTool(string reason) : ISpeedrunTool
{
    public bool Available => false;
    public string? UnavailableReason => reason;

    public RoomTimerMode TimerType => RoomTimerMode.Off;
    public int NumberOfRooms => 0;
    public long CurrentRoomTime => 0;
    public bool TimerCompleted => false;
    public int SplitCount => 0;
    public bool EndPointExists => false;
    public bool ReachedRoomIdEndPoint => false;
    public string? RoomName => null;
    public bool LevelCompleted => false;
    public string? SlotName => null;

    /// <summary>
    /// Does nothing, so export requests are dropped without error.
    /// </summary>
    public void ExportRoomTimes()
    {
    }

    /// <summary>
    /// Logs the message at Info, so it is not lost when no popup can appear.
    /// </summary>
    public void Popup(string message)
        => Logger.Log(LogLevel.Info, nameof(SpeebrunConsistencyTracker), $"Popup not shown, SpeedrunTool is unavailable: {message}");
}
