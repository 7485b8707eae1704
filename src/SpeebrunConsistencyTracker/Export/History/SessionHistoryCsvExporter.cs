/*
 * Builds CSV text for a practice session: a header of room columns R1 to Rn plus a Segment column,
 * then one row per attempt with blank cells for any room or segment time the attempt lacks.
 */
using System.Linq;
using System.Text;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Attempts;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Export.History;

public static class SessionHistoryCsvExporter {
    public static string ExportSessionToCsv(PracticeSession session, int segmentLength) {
        // An empty session yields an empty string, with no header row.
        if (session.TotalAttempts == 0)
            return "";

        var csv = new StringBuilder();

        csv.Append("Attempt");
        for (var i = 0; i < segmentLength; i++) {
            csv.Append($",R{i + 1}");
        }

        csv.Append(",Segment");
        csv.AppendLine();

        // Attempt numbers are one-based, so the first row starts with 1.
        foreach (var attempt in session.Attempts.Select((attempt, i) => (attempt, i: i + 1))) {
            var (attemptData, attemptNumber) = attempt;

            csv.Append(attemptNumber);

            for (var i = 0; i < segmentLength; i++) {
                // Rooms past the attempt's count get empty cells, so every row keeps segmentLength
                // room columns; with segmentLength 3, two rooms done and no segment time, the row
                // reads "1,a,b,,".
                if (i >= 0 && i < attemptData.Count) {
                    csv.Append($",{attemptData.CompletedRooms[i]}");
                } else {
                    csv.Append(',');
                }
            }

            // The Segment cell is filled only when IsCompleted(segmentLength) holds.
            csv.Append(!attemptData.IsCompleted(segmentLength) ? "," : $",{attemptData.SegmentTime(segmentLength)}");

            csv.AppendLine();
        }

        return csv.ToString();
    }
}
