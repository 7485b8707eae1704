/*
 * The mod's entry point, called by the mod loader: Load binds the parts the tracker runs on and
 * Unload undoes them; CreateModMenuSection adds the tracker's rows to the pause menu.
 */
using Celeste.Mod.CelesteCharts;
using Celeste.Mod.SpeebrunConsistencyTracker.Integration;
using Celeste.Mod.SpeebrunConsistencyTracker.SessionManagement;
using Celeste.Mod.SpeebrunConsistencyTracker.UI;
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
        Srt.Load(SessionManager.OnSaveState, SessionManager.OnLoadState, SessionManager.OnClearState,
            SessionManager.OnBeforeLoadState, SessionManager.OnUpdateTimerState);
        ChartLayer.Load();
        Everest.Events.Level.OnLoadLevel += OnLoadLevel;
        Logger.Log(LogLevel.Info, nameof(SpeebrunConsistencyTracker), "Loaded.");
    }

    public override void Unload()
    {
        Srt.Unload();
        Everest.Events.Level.OnLoadLevel -= OnLoadLevel;
        ChartLayer.Unload();
        Logger.Log(LogLevel.Info, nameof(SpeebrunConsistencyTracker), "Unloaded.");
    }

    /// <summary>Adds the tracker's HUD parts once to each level, when the level starts: the text overlay, and one
    /// chart pointer that the chart layer draws above the charts.</summary>
    private static void OnLoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader)
    {
        if (!isFromLoader)
            return;
        level.Add(new TextOverlay());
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
