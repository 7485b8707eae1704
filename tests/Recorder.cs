/*
 * Drives SessionManager through the callbacks that SpeedrunTool would call. A FakeTool installed
 * as Srt.Tool reports the room count, running time, completion flag and slot name. Play turns
 * arrays of room times into load states and cumulative splits. Each slot name is given its own
 * session.
 */
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;
using Celeste.Mod.SpeebrunConsistencyTracker.Integration;
using Celeste.Mod.SpeebrunConsistencyTracker.SessionManagement;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Tests;

/// <summary>Plays attempts into SessionManager the way SpeedrunTool calls the module's callbacks.</summary>
internal sealed class Recorder
{
    /// <summary>
    /// The fake's settable members are changed between callbacks to describe the next event.
    /// </summary>
    public readonly FakeTool Tool = new();

    public Recorder(string slot)
    {
        Tool.SlotName = slot;
        // Srt.Tool is a single shared slot, so the most recently created Recorder's fake is the
        // one used.
        Srt.Tool = Tool;
    }

    /// <summary>
    /// Rounds to whole ticks: 1.5 s becomes 15,000,000 ticks, and rounding keeps decimal inputs
    /// such as 0.1 exact.
    /// </summary>
    public static TimeTicks Seconds(double s) => new((long)Math.Round(s * TimeSpan.TicksPerSecond));

    /// <summary>Fresh default settings, as a first start has them.</summary>
    public static SpeebrunConsistencyTrackerModuleSettings FreshSettings()
    {
        var settings = new SpeebrunConsistencyTrackerModuleSettings();
        // The returned object is the one installed on the module, so tests change the live
        // settings by writing to it.
        new SpeebrunConsistencyTrackerModule()._Settings = settings;
        return settings;
    }

    public void LoadState()
    {
        // These two calls run in the same order as a real state load.
        SessionManager.OnBeforeLoadState(null);
        SessionManager.OnLoadState(null, null);
    }

    public void Split(double total, bool completed = false)
    {
        // The tool reports the running total since the load, not the room's own time.
        Tool.CurrentRoomTime = Seconds(total).Ticks;
        Tool.TimerCompleted = completed;
        // A timer update with splitAdded set is what records a split. Without it nothing is
        // recorded.
        SessionManager.OnUpdateTimerState(false, splitAdded: true);
    }

    /// <summary>One attempt per array of room times; fewer times than rooms is a reset in the next room.</summary>
    public PracticeSession Play(params double[][] attempts)
    {
        foreach (var rooms in attempts)
        {
            LoadState();
            double total = 0;
            for (int r = 0; r < rooms.Length; r++)
                Split(total += rooms[r], completed: r == Tool.NumberOfRooms - 1);
        }
        // A final load closes the last attempt the same way, so a short last array also counts as
        // a reset.
        LoadState();
        return SessionManager.CurrentSession;
    }

    internal sealed class FakeTool : ISpeedrunTool
    {
        public bool Available => true;
        public string UnavailableReason => null;
        /// <summary>
        /// A next-room timer with a fixed three rooms: every session built through Play has three
        /// rooms.
        /// </summary>
        public RoomTimerMode TimerType => RoomTimerMode.NextRoom;
        public int NumberOfRooms => 3;
        public long CurrentRoomTime { get; set; }
        public bool TimerCompleted { get; set; }
        public int SplitCount => 0;
        public bool EndPointExists => false;
        public bool ReachedRoomIdEndPoint => false;
        public string RoomName => null;
        public bool LevelCompleted => false;
        public string SlotName { get; set; }
        /// <summary>
        /// Counts calls to ExportRoomTimes.
        /// </summary>
        public int RoomTimeExports;
        public void ExportRoomTimes() => RoomTimeExports++;
        public void Popup(string message) { }
    }
}
