/*
 * Imports SpeedrunTool room-timer functions through MonoMod ModInterop, and the delegate fields
 * stay null until that import fills them.
 */
using System;
using MonoMod.ModInterop;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Integration;

[ModImportName("SpeedrunTool.RoomTimer")]
public static class RoomTimerIntegration
{
    public static Func<long> GetRoomTime;
    public static Func<bool> RoomTimerIsCompleted;
}

public enum RoomTimerMode
{
    Off,
    NextRoom,
    CurrentRoom
}
