/*
 * Exports the current session as the export setting says: to the clipboard, tab separated, or to a
 * file in the export folder, comma separated. The text holds the metrics switched on for the
 * export, with a column per room, then the session history. With ExportWithSRT SpeedrunTool also
 * exports its room times. Saved chart images go to the same folder. A popup says where each went.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Celeste.Mod.CelesteCharts;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Celeste.Mod.SpeebrunConsistencyTracker.Export;
using Celeste.Mod.SpeebrunConsistencyTracker.Export.SessionHistory;
using Celeste.Mod.SpeebrunConsistencyTracker.Integration;
using Celeste.Mod.SpeebrunConsistencyTracker.Metrics;
using Celeste.Mod.SpeebrunConsistencyTracker.SessionManagement;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Utility;

public static class DataExporter
{
    /// <summary>The folder the SCT_EXPORT_PATH text names, under the game's working folder.</summary>
    public static readonly string ExportFolder = Path.Combine("Saves", "SpeebrunConsistencyTracker");

    public static void Export()
    {
        PracticeSession session = SessionManager.CurrentSession;
        if (session is null)
        {
            SpeebrunConsistencyTrackerModule.PopupMessage(Dialog.Clean("SCT_POPUP_NO_SESSION"));
            return;
        }

        if (SpeebrunConsistencyTrackerModule.Settings.ExportMode == ExportChoice.File)
        {
            string path = Path.Combine(ExportFolder, ExportName.For("Session", DateTime.Now, ".csv"));
            byte[] bytes = Encoding.UTF8.GetBytes(ExportText(session, Csv.FileSeparator));
            SpeebrunConsistencyTrackerModule.PopupMessage(ExportFile.TryWrite(path, file => file.Write(bytes), out Exception error)
                ? DialogText.Format("SCT_POPUP_EXPORTED_FILE_FMT", Path.GetFullPath(path))
                : DialogText.Format("SCT_POPUP_EXPORT_FAILED_FMT", error.Message));
        }
        else
        {
            SDL2.SDL.SDL_SetClipboardText(ExportText(session, Csv.ClipboardSeparator));
            SpeebrunConsistencyTrackerModule.PopupMessage(Dialog.Clean("SCT_POPUP_EXPORTED_CLIPBOARD"));
        }

        if (SpeebrunConsistencyTrackerModule.Settings.ExportWithSRT)
            Srt.Tool.ExportRoomTimes();
    }

    /// <summary>The metrics table (a row per metric: its name, the segment value, then one value per room), a
    /// blank line, and the session history.</summary>
    internal static string ExportText(PracticeSession session, char separator)
    {
        SpeebrunConsistencyTrackerModuleSettings settings = SpeebrunConsistencyTrackerModule.Settings;
        StringBuilder text = new();
        text.Append("Metric").Append(separator).Append("Segment");
        for (int room = 0; room < session.RoomCount; room++)
            text.Append(separator).Append(RoomLabels.For(room));
        text.Append('\n');
        foreach ((MetricDefinition metric, MetricResult result) in MetricEngine.Compute(session, MetricOutput.Export))
        {
            text.AppendJoin(separator, new[] { metric.CsvHeader(settings), result.Value }.Concat(result.RoomValues)
                .Select(value => Csv.Field(value, separator)));
            text.Append('\n');
        }
        text.Append('\n').Append(SessionHistoryExporter.ExportSessionToCsv(session, separator));
        return text.ToString();
    }

    /// <summary>Gives <paramref name="save"/> a new file path for the chart's image and reports how it went.</summary>
    public static void SaveChartImage(string title, Action<string> save)
    {
        string path = Path.GetFullPath(Path.Combine(ExportFolder, ExportName.For(title, DateTime.Now)));
        try
        {
            save(path);
            SpeebrunConsistencyTrackerModule.PopupMessage(DialogText.Format("SCT_POPUP_CHART_SAVED_FMT", path));
        }
        catch (Exception e)
        {
            SpeebrunConsistencyTrackerModule.PopupMessage(DialogText.Format("SCT_POPUP_EXPORT_FAILED_FMT", e.Message));
        }
    }
}
