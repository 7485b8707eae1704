/*
 * Maps between chart columns and room indices, where a column exists only for a room with at least
 * one time and columns keep the rooms' order.
 */
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

// The scatter chart's room columns: the rooms that have times, in order.
internal static class RoomColumns {
    public static List<int> WithTimes<T>(IReadOnlyList<List<T>> rooms) {
        List<int> columns = [];
        // Rooms with counts [3, 0, 2] give columns [0, 2].
        columns.AddRange(Enumerable.Range(0, rooms.Count).Where(i => rooms[i].Count > 0));
        return columns;
    }

    /// <summary>
    /// Any column out of range maps to -1.
    /// </summary>
    public static int RoomOf(IReadOnlyList<int> roomOfColumn, int column) =>
        column < 0 || column >= roomOfColumn.Count ? -1 : roomOfColumn[column];

    // The hidden set as per-column flags.
    public static bool[] HiddenFlags(IReadOnlySet<int> hiddenRooms, IReadOnlyList<int> roomOfColumn, int count) {
        bool[] hidden = new bool[count];
        // Flags past the end of roomOfColumn stay false.
        for (int column = 0; column < count && column < roomOfColumn.Count; column++)
            hidden[column] = hiddenRooms.Contains(roomOfColumn[column]);
        return hidden;
    }
}
