/*
 * Records practice from SpeedrunTool's save states and room timer, through the callbacks the
 * module hands to Srt.Load. A load state starts an attempt in the session of the current save
 * slot; each split the timer adds gives the room just finished its time; a load state while an
 * attempt is still short of its last room marks the room in progress DNF; the completed timer
 * gives the segment time. Saving or clearing a state stops recording the attempt in progress.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;
using Celeste.Mod.SpeebrunConsistencyTracker.Integration;

namespace Celeste.Mod.SpeebrunConsistencyTracker.SessionManagement;

public static class SessionManager
{
    /// <summary>
    /// One session per save slot name; a tool that names no slot puts everything under "".
    /// </summary>
    private static readonly Dictionary<string, PracticeSession> Sessions = new();

    /// <summary>The attempt being played, or -1 when none is recorded.</summary>
    private static int _attempt = -1;
    /// <summary>The room the attempt is in, which is also the number of rooms it finished.</summary>
    private static int _room;
    /// <summary>The timer's value at the attempt's last split.</summary>
    private static long _splitTime;

    /// <summary>The session of the slot last loaded, or null before the first load state.</summary>
    public static PracticeSession CurrentSession { get; private set; }

    public static void OnSaveState(Dictionary<Type, Dictionary<string, object?>> saved, Level level) => _attempt = -1;

    public static void OnClearState() => _attempt = -1;

    public static void OnBeforeLoadState(Level level)
    {
        // A reset before the last room leaves the room in progress unfinished.
        if (_attempt >= 0 && _room < CurrentSession.RoomCount)
            CurrentSession.MarkDnf(_attempt, _room);
        _attempt = -1;
    }

    public static void OnLoadState(Dictionary<Type, Dictionary<string, object?>> saved, Level level)
    {
        ISpeedrunTool tool = Srt.Tool;
        string slot = tool.SlotName ?? "";
        if (!Sessions.TryGetValue(slot, out PracticeSession session))
            Sessions[slot] = session = new PracticeSession(tool.NumberOfRooms);
        CurrentSession = session;
        _attempt = session.StartAttempt();
        _room = 0;
        _splitTime = 0;
    }

    public static void OnUpdateTimerState(bool endPoint, bool splitAdded)
    {
        if (!splitAdded || _attempt < 0 || _room >= CurrentSession.RoomCount)
            return;
        ISpeedrunTool tool = Srt.Tool;
        long time = tool.CurrentRoomTime;
        CurrentSession.CompleteRoom(_attempt, _room, new TimeTicks(time - _splitTime));
        _splitTime = time;
        _room++;
        if (tool.TimerCompleted)
        {
            CurrentSession.Complete(_attempt, new TimeTicks(time));
            _attempt = -1;
        }
    }
}
