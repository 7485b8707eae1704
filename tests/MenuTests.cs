using Celeste.Mod.MenuTools;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Celeste.Mod.SpeebrunConsistencyTracker.Metrics;
using Monocle;
using Xunit;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Tests;

public class MenuTests
{
    private static void Press(TextMenu menu, string label) =>
        menu.Items.OfType<TextMenu.Button>().Single(b => b.Label == label).ConfirmPressed();

    [Fact]
    public void ExportPageBulkButtonsSwitchEveryExportRowAndSaveTheSettings()
    {
        var settings = Recorder.FreshSettings();
        var module = SpeebrunConsistencyTrackerModule.Instance;
        module.Metadata.Name = "SpeebrunConsistencyTrackerMenuTest";
        var scene = new Scene();
        var menu = new TextMenu();
        scene.Add(menu);
        scene.Entities.UpdateLists();
        module.CreateModMenuSection(menu, inGame: true, snapshot: null);

        Press(menu, "Export");
        scene.Entities.UpdateLists();
        var page = Assert.Single(scene.Entities.OfType<TextMenuPage>());
        var rows = page.Items.OfType<TextMenu.OnOff>().Where(r => r.Label != "Export with SRT").ToList();
        Assert.Contains(rows, r => r.Index == 1);

        Press(page, "Include none");
        Assert.All(rows, r => Assert.Equal(0, r.Index));
        Assert.All(MetricTable.All, m => Assert.False(MetricToggles.Get(settings, m, MetricOutput.Export)));
        // The overlay keeps its own choices.
        Assert.Equal(MetricOutputChoice.Overlay, settings.Average);
        var saved = File.ReadAllText(Path.Combine("Saves", $"modsettings-{module.Metadata.Name}.celeste"));
        Assert.Contains("BestSplit: false", saved);

        Press(page, "Include all");
        Assert.All(rows, r => Assert.Equal(1, r.Index));
        Press(page, "Defaults");
        Assert.All(MetricTable.All, m => Assert.Equal(m.Default, m.Get(settings)));
    }
}
