/*
 * One save slot's practice of a segment of RoomCount timed rooms: its attempts in the order they
 * were played, each with a state and a time per room and, once it went through every room, a
 * segment time. Deleted attempts and rooms keep their place, so attempt and room indices keep
 * their meaning, but they read as Deleted and leave every count and list. Revision changes with
 * every recorded or deleted value.
 */
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Attempts;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;

public sealed class PracticeSession(int roomCount)
{
    private sealed class Attempt(int roomCount)
    {
        public readonly RoomCell[] Cells = new RoomCell[roomCount];
        public TimeTicks? Segment;
    }

    private readonly List<Attempt> _attempts = new();

    public int RoomCount { get; } = roomCount;
    public int Revision { get; private set; }

    /// <summary>Every attempt stored, deleted ones included: the range of attempt indices.</summary>
    public int AttemptCount => _attempts.Count;

    /// <summary>The attempts that reached at least one room and are not deleted.</summary>
    public int TotalAttempts => _attempts.Count(a => a.Cells.Any(Reached));

    public int TotalDnfs => _attempts.Sum(a => a.Cells.Count(c => c.State == RoomCellState.DNF));

    /// <summary>DNFs by room index; a room without any is absent.</summary>
    public Dictionary<int, int> DnfPerRoom => CountPerRoom(c => c.State == RoomCellState.DNF);

    /// <summary>Attempts that entered each room, finishing it or not; a room nobody reached is absent.</summary>
    public Dictionary<int, int> TotalAttemptsPerRoom => CountPerRoom(Reached);

    public RoomCell GetCell(int attempt, int room) => _attempts[attempt].Cells[room];

    /// <summary>An attempt went through every room with none of them deleted.</summary>
    public bool IsCompleted(int attempt) =>
        _attempts[attempt].Segment is not null && _attempts[attempt].Cells.All(c => c.HasTime);

    public TimeTicks SegmentTime(int attempt) => _attempts[attempt].Segment ?? TimeTicks.Zero;

    /// <summary>How many rooms the attempt completed in a row from the first.</summary>
    public int ContiguousCount(int attempt) => _attempts[attempt].Cells.TakeWhile(c => c.HasTime).Count();

    /// <summary>The segment times of the completed attempts, in attempt order.</summary>
    public List<TimeTicks> GetSegmentTimes() =>
        Enumerable.Range(0, AttemptCount).Where(IsCompleted).Select(SegmentTime).ToList();

    /// <summary>The times of one room over the attempts that completed it, in attempt order.</summary>
    public List<TimeTicks> GetRoomTimes(int room) =>
        _attempts.Where(a => a.Cells[room].HasTime).Select(a => a.Cells[room].Time).ToList();

    /// <summary>Starts an attempt with no room reached, and returns its index.</summary>
    public int StartAttempt()
    {
        _attempts.Add(new Attempt(RoomCount));
        Revision++;
        return _attempts.Count - 1;
    }

    public void CompleteRoom(int attempt, int room, TimeTicks time) => SetCell(attempt, room, new RoomCell(RoomCellState.Completed, time));

    public void MarkDnf(int attempt, int room) => SetCell(attempt, room, new RoomCell(RoomCellState.DNF, TimeTicks.Zero));

    public void Complete(int attempt, TimeTicks segment)
    {
        _attempts[attempt].Segment = segment;
        Revision++;
    }

    /// <summary>Deletes a whole attempt: every one of its rooms reads Deleted.</summary>
    public void Delete(int attempt)
    {
        for (int room = 0; room < RoomCount; room++)
            Delete(attempt, room);
    }

    /// <summary>Deletes one room of an attempt; the attempt no longer counts as completed.</summary>
    public void Delete(int attempt, int room) => SetCell(attempt, room, new RoomCell(RoomCellState.Deleted, TimeTicks.Zero));

    private void SetCell(int attempt, int room, RoomCell cell)
    {
        _attempts[attempt].Cells[room] = cell;
        Revision++;
    }

    private static bool Reached(RoomCell cell) => cell.State is RoomCellState.Completed or RoomCellState.DNF;

    private Dictionary<int, int> CountPerRoom(System.Func<RoomCell, bool> counts)
    {
        Dictionary<int, int> perRoom = new();
        for (int room = 0; room < RoomCount; room++)
        {
            int count = _attempts.Count(a => counts(a.Cells[room]));
            if (count > 0)
                perRoom[room] = count;
        }
        return perRoom;
    }
}
