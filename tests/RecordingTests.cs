/*
 * Tests how SessionManager turns tool callbacks into attempts, cells and per-slot sessions. It
 * also tests how SessionHistoryExporter lays out a session as CSV, how Srt binds to
 * SpeedrunToolModule, and how SpeedrunToolMembers.FindMissing reports type mismatches. The first
 * test goes through Recorder on its FakeTool. The history test builds a PracticeSession directly
 * with StartAttempt, CompleteRoom, MarkDnf and Delete.
 */
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Attempts;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;
using Celeste.Mod.SpeebrunConsistencyTracker.Export.SessionHistory;
using Celeste.Mod.SpeebrunConsistencyTracker.Integration;
using Celeste.Mod.SpeebrunConsistencyTracker.SessionManagement;
using Celeste.Mod.SpeedrunTool;
using Xunit;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Tests;

public class RecordingTests
{
    private static TimeTicks Seconds(double s) => Recorder.Seconds(s);

    [Fact]
    public void LoadStatesSplitsAndResetsRecordAttemptsPerSlot()
    {
        var recorder = new Recorder("slot A");
        var tool = recorder.Tool;
        void Split(double total, bool completed = false) => recorder.Split(total, completed);
        void LoadState() => recorder.LoadState();

        LoadState();
        // The session is captured once. Later loads in the same slot keep adding attempts to this
        // same object, as the end of the test confirms.
        var session = SessionManager.CurrentSession;
        Split(10);
        // A timer update with no split records nothing, so the totals 10, 25 and 45 give room
        // times 10, 15 and 20.
        SessionManager.OnUpdateTimerState(false, splitAdded: false);
        Split(25);
        Split(45, completed: true);
        Assert.Equal([Seconds(10), Seconds(15), Seconds(20)], session.GetRoomTimes(0).Concat(session.GetRoomTimes(1)).Concat(session.GetRoomTimes(2)));
        Assert.True(session.IsCompleted(0));
        Assert.Equal(Seconds(45), session.SegmentTime(0));

        // A reset in the second room marks it DNF; a reset before the first split marks the first.
        LoadState();
        // The second attempt splits at 12 and is then reset in room 2. The third is reset before
        // any split. The load on the next line starts a fourth.
        Split(12);
        LoadState();
        LoadState();
        Assert.Equal((RoomCellState.Completed, RoomCellState.DNF), (session.GetCell(1, 0).State, session.GetCell(1, 1).State));
        Assert.Equal(RoomCellState.DNF, session.GetCell(2, 0).State);
        Assert.False(session.IsCompleted(1));
        // Only the completed attempt has a segment time.
        Assert.Equal([Seconds(45)], session.GetSegmentTimes());

        // Saving a state stops the attempt in progress: the next load marks nothing.
        SessionManager.OnSaveState(null, null);
        LoadState();
        Assert.Equal(RoomCellState.NotReached, session.GetCell(3, 0).State);
        // TotalAttempts of 3 matches the one completed attempt plus the two DNFs. AttemptCount of
        // 5 also holds the attempt stopped by the save and the one started after it.
        Assert.Equal((3, 5, 2), (session.TotalAttempts, session.AttemptCount, session.TotalDnfs));

        // Another slot has a session of its own; coming back finds the first one again.
        tool.SlotName = "slot B";
        LoadState();
        Assert.NotSame(session, SessionManager.CurrentSession);
        // The first load in slot B starts that slot's first attempt.
        Assert.Equal(1, SessionManager.CurrentSession.AttemptCount);
        tool.SlotName = "slot A";
        LoadState();
        Assert.Same(session, SessionManager.CurrentSession);
        // Returning to slot A, the load adds a sixth attempt to the old session.
        Assert.Equal(6, session.AttemptCount);
    }

    [Fact]
    public void HistoryHasARowPerAttemptWithDnfAndDelCells()
    {
        var session = new PracticeSession(3);
        // An empty session exports an empty string, with no header line.
        Assert.Equal("", SessionHistoryExporter.ExportSessionToCsv(session));
        for (int i = 0; i < 4; i++)
        {
            session.StartAttempt();
            // Four attempts, each finishing room 1 in 10 s. The later calls fill rooms or remove
            // data by attempt index.
            session.CompleteRoom(i, 0, Seconds(10));
        }
        session.CompleteRoom(0, 1, Seconds(15));
        session.CompleteRoom(0, 2, Seconds(20));
        session.Complete(0, Seconds(45));
        session.MarkDnf(1, 1);
        session.Delete(2);
        session.CompleteRoom(3, 1, Seconds(15));
        // Delete(2) removes the third attempt entirely. Delete(3, 0) removes only the fourth
        // attempt's first room.
        session.Delete(3, 0);

        // The deleted attempt has no row, and the remaining rows keep their 1-based numbers 1, 2
        // and 4. A DNF leaves the rooms after it and the segment empty. A deleted room shows DEL.
        Assert.Equal("Attempt,R1,R2,R3,Segment\n1,10.000,15.000,20.000,45.000\n2,10.000,DNF,,\n4,DEL,15.000,,\n",
            SessionHistoryExporter.ExportSessionToCsv(session));
        Assert.StartsWith("Attempt\tR1\tR2\tR3\tSegment\n1\t10.000\t", SessionHistoryExporter.ExportSessionToCsv(session, '\t'));
        // The deleted attempt and room leave the counts and lists.
        Assert.Equal((3, 1), (session.TotalAttempts, session.DnfPerRoom[1]));
        // Room 1 keeps only the first two attempts' times: the third attempt is gone and the
        // fourth attempt's room was deleted.
        Assert.Equal([Seconds(10), Seconds(10)], session.GetRoomTimes(0));
        Assert.Equal(2, session.TotalAttemptsPerRoom[0]);
    }

    [Fact]
    public void SpeedrunToolBindsToTheStandInAndIsUnavailableWithoutIt()
    {
        // With no modules registered, Load finds no SpeedrunTool, so the tool reports unavailable
        // with a reason.
        Everest.Modules.Clear();
        Srt.Load((_, _) => { }, (_, _) => { }, () => { }, _ => { }, (_, _) => { });
        Assert.False(Srt.Tool.Available);
        Assert.Equal("SpeedrunTool is not loaded.", Srt.Tool.UnavailableReason);

        Everest.Modules.Add(new SpeedrunToolModule());
        int updates = 0;
        // The last callback is the one UpdateTimerState reaches, so it counts timer updates.
        Srt.Load((_, _) => { }, (_, _) => { }, () => { }, _ => { }, (_, _) => updates++);
        try
        {
            Assert.True(Srt.Tool.Available, Srt.Tool.UnavailableReason);
            // Timer type, room count and slot name are read through the loaded module.
            Assert.Equal((RoomTimerMode.NextRoom, 3, "Default Slot"), (Srt.Tool.TimerType, Srt.Tool.NumberOfRooms, Srt.Tool.SlotName));
            UpdateTimerState();
            Assert.Equal(1, updates);
        }
        finally
        {
            // Unload and clearing run even if an assert fails, so later tests do not find a loaded
            // tool.
            Srt.Unload();
            Everest.Modules.Clear();
        }
        // After Unload the invocation no longer reaches the callback, so the count stays at 1.
        UpdateTimerState();
        Assert.Equal(1, updates);
        Assert.False(Srt.Tool.Available);
    }

    // The stand-in's own RoomTimerManager: this assembly holds a wrong one of the same name for FindMissing.
    private static void UpdateTimerState() => typeof(SpeedrunToolModule).Assembly
        .GetType("Celeste.Mod.SpeedrunTool.RoomTimer.RoomTimerManager")!.GetMethod("UpdateTimerState")!.Invoke(null, [false]);

    [Fact]
    public void FindMissingReportsEachMemberTheAdapterNeeds()
    {
        // The module's own assembly has every member, so nothing is reported.
        Assert.Empty(SpeedrunToolMembers.FindMissing(typeof(SpeedrunToolModule).Assembly));
        // The core library has none of the types, and exactly five "type …" entries are reported.
        Assert.Equal(5, SpeedrunToolMembers.FindMissing(typeof(string).Assembly).Count(m => m.StartsWith("type ")));

        // This test assembly holds same-named types with the wrong shape. Each kind of mismatch
        // gets its own line: a missing property, a wrong field type, an enum size, a wrong member
        // kind and an absent type.
        var missing = SpeedrunToolMembers.FindMissing(typeof(RecordingTests).Assembly);
        Assert.Contains("SpeedrunToolSettings.Instance (public static property)", missing);
        Assert.Contains("SpeedrunToolSettings.NumberOfRooms is Int64, expected Int32", missing);
        Assert.Contains("RoomTimerType has 4 values, RoomTimerMode has 3", missing);
        Assert.Contains("RoomTimerManager.CurrentRoomTimerData (non-public static field)", missing);
        Assert.Contains("RoomTimerManager.UpdateTimerState(Boolean) (public static void method)", missing);
        Assert.Contains("type Celeste.Mod.SpeedrunTool.RoomTimer.EndPoint", missing);
    }
}
