/*
 * Tests the Export page reached from the module's pause-menu section. A helper builds a scene with
 * a fresh TextMenu and lets the module add its section to it. It then presses Export and returns
 * the single page that entered the scene. The tests press the bulk buttons and single rows, then
 * check the rows, the settings, the saved settings file and the exported text.
 */
using Celeste.Mod.MenuTools;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Celeste.Mod.SpeebrunConsistencyTracker.Metrics;
using Celeste.Mod.SpeebrunConsistencyTracker.Utility;
using Monocle;
using Xunit;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Tests;

public class MenuTests
{
    /// <summary>
    /// Single throws on zero or several matches, so a renamed or duplicated button fails the test
    /// here.
    /// </summary>
    private static void Press(TextMenu menu, string label) =>
        menu.Items.OfType<TextMenu.Button>().Single(b => b.Label == label).ConfirmPressed();

    /// <summary>The Export page, opened from the module's own section of a new pause menu.</summary>
    private static TextMenuPage OpenExportPage()
    {
        var module = SpeebrunConsistencyTrackerModule.Instance;
        // A fixed module name gives the saved settings file a known path, which the first test
        // reads.
        module.Metadata.Name = "SpeebrunConsistencyTrackerMenuTest";
        var scene = new Scene();
        var menu = new TextMenu();
        scene.Add(menu);
        // Applies the pending Add so the menu is in the scene's entity list before the module
        // builds its section into it.
        scene.Entities.UpdateLists();
        module.CreateModMenuSection(menu, inGame: true, snapshot: null);

        Press(menu, "Export");
        // The page added by pressing Export only joins the entity list after this call.
        // Assert.Single then requires exactly one page.
        scene.Entities.UpdateLists();
        return Assert.Single(scene.Entities.OfType<TextMenuPage>());
    }

    [Fact]
    public void ExportPageBulkButtonsSwitchEveryExportRowAndSaveTheSettings()
    {
        var settings = Recorder.FreshSettings();
        var module = SpeebrunConsistencyTrackerModule.Instance;
        var page = OpenExportPage();
        // "Export with SRT" is not a metric row, so the bulk-button checks skip it.
        var rows = page.Items.OfType<TextMenu.OnOff>().Where(r => r.Label != "Export with SRT").ToList();
        // At least one row starts on, so "Include none" has something to switch.
        Assert.Contains(rows, r => r.Index == 1);

        Press(page, "Include none");
        Assert.All(rows, r => Assert.Equal(0, r.Index));
        Assert.All(MetricTable.All, m => Assert.False(MetricToggles.Get(settings, m, MetricOutput.Export)));
        // The overlay keeps its own choices.
        Assert.Equal(MetricOutputChoice.Overlay, settings.Average);
        // Reading the file shows that the button also saved the settings to disk.
        var saved = File.ReadAllText(Path.Combine("Saves", $"modsettings-{module.Metadata.Name}.celeste"));
        Assert.Contains("BestSplit: false", saved);

        Press(page, "Include all");
        Assert.All(rows, r => Assert.Equal(1, r.Index));
        Press(page, "Defaults");
        Assert.All(MetricTable.All, m => Assert.Equal(m.Default, m.Get(settings)));
    }

    [Fact]
    public void ExportOnlyRowSwitchedOnAfterAnExportIsInTheNextExport()
    {
        Recorder.FreshSettings();
        var session = new Recorder(Guid.NewGuid().ToString()).Play([10, 15, 20], [11, 16, 19]);
        var page = OpenExportPage();
        Press(page, "Include none");
        // With every export row off, the header row is still written, followed by an empty body.
        Assert.StartsWith("Metric,Segment,R1,R2,R3\n\n", DataExporter.ExportText(session, ','));

        // The export after switching this row on contains it, so ExportText reads the settings on
        // each call.
        page.Items.OfType<TextMenu.OnOff>().Single(r => r.Label == "Best Split").ConfirmPressed();
        Assert.Contains("\nBest Split,", DataExporter.ExportText(session, ','));
    }
}
