/*
 * Checks the text export of a practice session and the file export path, driven by a recorded
 * session from Recorder with fresh settings. ExportText builds a metric table, a blank line and
 * the attempt history, using the separator passed in. Export writes into ExportFolder under the
 * current settings and, when asked, also triggers SpeedrunTool's room-time export.
 */
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Celeste.Mod.SpeebrunConsistencyTracker.Utility;
using Xunit;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Tests;

public class ExportTests
{
    [Fact]
    public void ExportHoldsTheExportMetricsPerRoomAndTheHistory()
    {
        Recorder.FreshSettings();
        var session = new Recorder(Guid.NewGuid().ToString()).Play([10, 15, 20], [12], [11, 16, 19]);
        // Marks attempt 3's first room as deleted, which the history prints as DEL.
        session.Delete(2, 0);

        var lines = DataExporter.ExportText(session, ',').Split('\n');
        Assert.Equal("Metric,Segment,R1,R2,R3", lines[0]);
        Assert.Contains("Best,45.000,10.000,15.000,19.000", lines);
        Assert.Contains("Best Split,45.000,10.000,25.000,45.000", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("Session SoB") || l.StartsWith("Success Rate"));
        var history = lines.SkipWhile(l => l.Length > 0).Skip(1);
        // A reset attempt prints DNF for the room it stopped in and leaves later cells empty; the
        // final empty entry comes from the trailing newline.
        Assert.Equal(["Attempt,R1,R2,R3,Segment", "1,10.000,15.000,20.000,45.000", "2,12.000,DNF,,", "3,DEL,16.000,19.000,", ""], history);

        var pasted = DataExporter.ExportText(session, '\t').Split('\n');
        Assert.Equal("Metric\tSegment\tR1\tR2\tR3", pasted[0]);
        Assert.Contains("3\tDEL\t16.000\t19.000\t", pasted);
    }

    [Fact]
    public void FileExportLandsInTheExportFolderAndAsksSpeedrunToolForItsRoomTimes()
    {
        var settings = Recorder.FreshSettings();
        settings.ExportMode = ExportChoice.File;
        settings.ExportWithSRT = true;
        var recorder = new Recorder(Guid.NewGuid().ToString());
        recorder.Play([10, 15, 20]);
        // Files that already exist are noted so that only the file this export writes is found and
        // removed.
        var before = Directory.Exists(DataExporter.ExportFolder) ? Directory.GetFiles(DataExporter.ExportFolder) : [];

        DataExporter.Export();

        var written = Assert.Single(Directory.GetFiles(DataExporter.ExportFolder).Except(before));
        try
        {
            Assert.EndsWith(".csv", written);
            Assert.StartsWith("Metric,Segment,R1,R2,R3\n", File.ReadAllText(written));
            Assert.Equal(1, recorder.Tool.RoomTimeExports);
        }
        finally
        {
            File.Delete(written);
        }
    }
}
