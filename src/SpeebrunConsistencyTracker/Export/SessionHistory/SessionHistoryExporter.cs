/*
 * Turns a practice session into CSV text with one header row and then one row per attempt, holding
 * each room's time or its DNF, DEL or empty state, plus a segment column. A session with no
 * attempts gives an empty string and no header.
 */
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Attempts;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using System.Text;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Export.SessionHistory;

public static class SessionHistoryExporter
{
    public static string ExportSessionToCsv(PracticeSession session, char separator = Csv.FileSeparator)
    {
        if (session.TotalAttempts == 0)
            return "";

        int roomCount = session.RoomCount;

        StringBuilder builder = new StringBuilder();

        builder.Append("Attempt");
        for (int i = 0; i < roomCount; i++)
            builder.Append($"{separator}R{i + 1}");

        builder.Append($"{separator}Segment");
        builder.Append('\n');

        // Each attempt's cells go into a separate buffer first, so an attempt can be dropped
        // without undoing anything already written to the output.
        StringBuilder row = new StringBuilder();

        for (int i = 0; i < session.AttemptCount; i++)
        {
            row.Clear();

            bool hasAnyStatus = false;

            for (int j = 0; j < roomCount; j++)
            {
                RoomCell cell = session.GetCell(i, j);

                // Deleted and other states do not count, so a row of only DEL or empty cells is
                // left out.
                if (cell.State == RoomCellState.Completed || cell.State == RoomCellState.DNF)
                    hasAnyStatus = true;

                row.Append(cell.State switch
                {
                    RoomCellState.Completed => $"{separator}{cell.Time}",
                    RoomCellState.DNF => $"{separator}DNF",
                    RoomCellState.Deleted => $"{separator}DEL",
                    _ => $"{separator}",
                });
            }
            if (hasAnyStatus)
            {
                // The 1-based attempt index is kept even when rows are skipped. If attempt 2 has
                // only deleted cells, the rows are numbered 1 and 3.
                builder.Append(i + 1);
                builder.Append(row);
                // The segment cell is empty unless the session reports this attempt completed.
                builder.Append(session.IsCompleted(i)
                    ? $"{separator}{session.SegmentTime(i)}"
                    : $"{separator}");
                builder.Append('\n');
            }
        }
        return builder.ToString();
    }
}
