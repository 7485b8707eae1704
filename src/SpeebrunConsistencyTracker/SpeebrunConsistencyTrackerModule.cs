/*
 * The mod's entry point, called by the mod loader: Load binds the parts the tracker runs on and
 * Unload undoes them; CreateModMenuSection adds the tracker's rows to the pause menu.
 */
using Celeste.Mod.CelesteCharts;
using Celeste.Mod.SpeebrunConsistencyTracker.Integration;
using FMOD.Studio;

namespace Celeste.Mod.SpeebrunConsistencyTracker;

public class SpeebrunConsistencyTrackerModule : EverestModule
{
    public static SpeebrunConsistencyTrackerModule Instance { get; private set; }

    public override Type SettingsType => typeof(SpeebrunConsistencyTrackerModuleSettings);
    public static SpeebrunConsistencyTrackerModuleSettings Settings => (SpeebrunConsistencyTrackerModuleSettings)Instance._Settings;

    public SpeebrunConsistencyTrackerModule()
    {
        Instance = this;
    }

    public override void Load()
    {
        ChartLayer.Load();
        Everest.Events.Level.OnLoadLevel += AddChartCursor;
        Logger.Log(LogLevel.Info, nameof(SpeebrunConsistencyTracker), "Loaded.");
    }

    public override void Unload()
    {
        Everest.Events.Level.OnLoadLevel -= AddChartCursor;
        ChartLayer.Unload();
        Logger.Log(LogLevel.Info, nameof(SpeebrunConsistencyTracker), "Unloaded.");
    }

    /// <summary>One chart pointer per level, drawn by the chart layer above the charts.</summary>
    private static void AddChartCursor(Level level, Player.IntroTypes playerIntro, bool isFromLoader)
    {
        if (isFromLoader)
            level.Add(ChartLayer.Add(new ChartCursor()));
    }

    /// <summary>Shows a message through SpeedrunTool's popup, or logs it when SpeedrunTool is unavailable.</summary>
    public static void PopupMessage(string message) => Srt.Tool.Popup(message);

    public override void CreateModMenuSection(TextMenu menu, bool inGame, EventInstance snapshot)
    {
        menu.Add(new TextMenu.OnOff(Dialog.Clean("SCT_ENABLED"), Settings.Enabled).Change(value =>
        {
            Settings.Enabled = value;
            SaveSettings();
        }));
    }
}
