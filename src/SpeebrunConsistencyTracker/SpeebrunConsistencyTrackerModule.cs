/*
 * The mod's entry point, called by the mod loader: Load binds the parts the tracker runs on and
 * Unload undoes them; CreateModMenuSection adds the tracker's rows to the pause menu. The hotkeys
 * are checked once per level update.
 */
using Celeste.Mod.CelesteCharts;
using Celeste.Mod.CelesteHotkeys;
using Celeste.Mod.SpeebrunConsistencyTracker.Charts;
using Celeste.Mod.SpeebrunConsistencyTracker.Integration;
using Celeste.Mod.SpeebrunConsistencyTracker.Menu;
using Celeste.Mod.SpeebrunConsistencyTracker.SessionManagement;
using Celeste.Mod.SpeebrunConsistencyTracker.UI;
using Celeste.Mod.SpeebrunConsistencyTracker.Utility;
using FMOD.Studio;

namespace Celeste.Mod.SpeebrunConsistencyTracker;

public class SpeebrunConsistencyTrackerModule : EverestModule
{
    public static SpeebrunConsistencyTrackerModule Instance { get; private set; }

    public override Type SettingsType => typeof(SpeebrunConsistencyTrackerModuleSettings);
    public static SpeebrunConsistencyTrackerModuleSettings Settings => (SpeebrunConsistencyTrackerModuleSettings)Instance._Settings;

    private static readonly HotkeySet<SpeebrunConsistencyTrackerModuleSettings> Hotkeys = new(() => Settings,
        (new("SCT_KEYBIND_CHARTS", nameof(SpeebrunConsistencyTrackerModuleSettings.ButtonToggleCharts)), ToggleCharts),
        (new("SCT_KEYBIND_EXPORT", nameof(SpeebrunConsistencyTrackerModuleSettings.ButtonExport)), Export));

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
        Everest.Events.Level.OnAfterUpdate += CheckHotkeys;
        Logger.Log(LogLevel.Info, nameof(SpeebrunConsistencyTracker), "Loaded.");
    }

    public override void Unload()
    {
        Srt.Unload();
        Everest.Events.Level.OnLoadLevel -= OnLoadLevel;
        ChartLayer.Unload();
        Everest.Events.Level.OnAfterUpdate -= CheckHotkeys;
        Logger.Log(LogLevel.Info, nameof(SpeebrunConsistencyTracker), "Unloaded.");
    }

    /// <summary>Adds the tracker's HUD parts once to each level, when the level starts: the text overlay, the
    /// charts' surface, and one chart pointer that the chart layer draws above the charts.</summary>
    private static void OnLoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader)
    {
        if (!isFromLoader)
            return;
        level.Add(new TextOverlay());
        level.Add(ChartLayer.Add(new ChartSurface()));
        level.Add(ChartLayer.Add(new ChartCursor()));
    }

    // The pause menu and the keybind screen take the keys while the level is paused.
    private static void CheckHotkeys(Level level)
    {
        if (!level.Paused)
            Hotkeys.Update(HotkeyInput.Current());
    }

    private static void ToggleCharts() => GraphManager.Toggle();

    private static void Export() => DataExporter.Export();

    /// <summary>Shows a message through SpeedrunTool's popup, or logs it when SpeedrunTool is unavailable.</summary>
    public static void PopupMessage(string message) => Srt.Tool.Popup(message);

    public override void CreateModMenuSection(TextMenu menu, bool inGame, EventInstance snapshot)
    {
        menu.Add(new TextMenu.OnOff(Dialog.Clean("SCT_ENABLED"), Settings.Enabled).Change(value =>
        {
            Settings.Enabled = value;
            SaveSettings();
        }));
        menu.Add(new TextMenu.Button(Dialog.Clean("SCT_EXPORT_SUBMENU")).Pressed(() => ModMenuOptions.OpenExportPage(menu)));
        menu.Add(new TextMenu.Button(Dialog.Clean("SCT_GRAPH_OVERLAY")).Pressed(() => ModMenuOptions.OpenChartsPage(menu)));
        menu.Add(new TextMenu.Button(Dialog.Clean("SCT_TEXT_OVERLAY")).Pressed(() => ModMenuOptions.OpenOverlayPage(menu)));
        menu.Add(new TextMenu.Button(Dialog.Clean("SCT_TARGET_TIME")).Pressed(() => ModMenuOptions.OpenTargetTimeEntry(menu)));
        menu.Add(HotkeyMenu.OpenButton(menu, Hotkeys, new KeybindScreenText
        {
            HeaderId = "SCT_KEYBIND_HEADER",
            ComboHintId = "SCT_KEYBIND_COMBO_HINT",
            PageComboHintId = "SCT_KEYBIND_PAGE_COMBO_HINT",
            ClearHintId = "SCT_KEYBIND_CLEAR_HINT",
            TimeoutFormatId = "SCT_KEYBIND_TIMEOUT",
        }, SaveSettings));
        // The pages' rows write the settings as they change; closing the menu saves them.
        menu.OnClose += SaveSettings;
    }
}
