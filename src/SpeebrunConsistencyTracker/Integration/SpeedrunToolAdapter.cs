/*
 * Binds to a loaded SpeedrunTool and exposes its room timer, save/load hooks, export and popup
 * through ISpeedrunTool. Resolve first checks the assembly's members by name. It then binds the
 * interop exports, reflects the timer data field and its properties, and prepares the typed
 * readers; any failure becomes an unavailable tool with a reason. Attach must then run once to
 * register the save/load callbacks and detour UpdateTimerState, and Detach undoes both. Timer data
 * is read through reflection or small non-inlined readers, so SpeedrunTool types are touched only
 * inside code that Resolve has already prepared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Monocle;
using MonoMod.ModInterop;
using MonoMod.RuntimeDetour;

using SrtEndPoint = Celeste.Mod.SpeedrunTool.RoomTimer.EndPoint;
using SrtManager = Celeste.Mod.SpeedrunTool.RoomTimer.RoomTimerManager;
using SrtPopup = Celeste.Mod.SpeedrunTool.Message.PopupMessageUtils;
using SrtSettings = Celeste.Mod.SpeedrunTool.SpeedrunToolSettings;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Integration;

internal sealed class SpeedrunToolAdapter : ISpeedrunTool
{
    /// <summary>
    /// A non-public static field on RoomTimerManager that holds the current timer data object. It
    /// is read with a null target and may itself hold null, in which case the timer readers return
    /// 0.
    /// </summary>
    private readonly FieldInfo _currentRoomTimerData;
    private readonly PropertyInfo _time;
    private readonly PropertyInfo _thisRunTimes;
    private readonly MethodInfo _updateTimerState;

    /// <summary>
    /// The opaque handle returned by RegisterSaveLoadAction. It is non-null only while registered,
    /// and it is the only thing Unregister needs.
    /// </summary>
    private object? _saveLoadHandle;
    private Hook? _updateTimerStateHook;
    /// <summary>
    /// The detour reads this field on every call rather than capturing the Attach argument, and it
    /// skips the callback while the field is null.
    /// </summary>
    private Action<bool, bool>? _onUpdateTimerState;

    private SpeedrunToolAdapter(FieldInfo currentRoomTimerData, PropertyInfo time, PropertyInfo thisRunTimes,
        MethodInfo updateTimerState)
    {
        _currentRoomTimerData = currentRoomTimerData;
        _time = time;
        _thisRunTimes = thisRunTimes;
        _updateTimerState = updateTimerState;
    }

    // Every outcome, including an error, leaves us with a tool: the unavailable one, stating why.
    internal static ISpeedrunTool Resolve()
    {
        try
        {
            var module = Everest.Modules.FirstOrDefault(m => m.Metadata?.Name == "SpeedrunTool");
            if (module is null)
            {
                return new UnavailableSpeedrunTool("SpeedrunTool is not loaded.");
            }

            var assembly = module.GetType().Assembly;
            var found = $"SpeedrunTool {module.Metadata.Version}";

            // Runs before ModInterop and reflection, so a SpeedrunTool with renamed or retyped
            // members is reported by name rather than as a later reflection error.
            var missing = SpeedrunToolMembers.FindMissing(assembly);
            if (missing.Count > 0)
            {
                return new UnavailableSpeedrunTool($"{found} lacks: {string.Join("; ", missing)}.");
            }

            // Fills the static delegate fields of each integration type from SpeedrunTool's
            // exports. The checks below test which of those delegates are still null.
            typeof(SaveLoadIntegration).ModInterop();
            typeof(SaveLoadControlIntegration).ModInterop();
            typeof(LegacySlotNameIntegration).ModInterop();
            typeof(RoomTimerIntegration).ModInterop();

            if (SaveLoadIntegration.RegisterSaveLoadAction is null || SaveLoadIntegration.Unregister is null)
            {
                return new UnavailableSpeedrunTool(
                    $"{found} exports no SpeedrunTool.SaveLoad RegisterSaveLoadAction and Unregister.");
            }
            if (RoomTimerIntegration.RoomTimerIsCompleted is null)
            {
                return new UnavailableSpeedrunTool($"{found} exports no SpeedrunTool.RoomTimer RoomTimerIsCompleted.");
            }

            // Logged, not failed: with no slot name everything shares one session.
            if (SaveLoadControlIntegration.GetSlotName is null && LegacySlotNameIntegration.GetSlotName is null)
            {
                Logger.Log(LogLevel.Warn, nameof(SpeebrunConsistencyTracker),
                    $"{found} exports no GetSlotName: every save slot shares one session.");
            }

            // The null-forgiving operators rely on FindMissing having already confirmed that the
            // type, the field, both properties and the bool overload exist with these bindings.
            var manager = assembly.GetType(SpeedrunToolMembers.ManagerType)!;
            var field = manager.GetField(SpeedrunToolMembers.CurrentRoomTimerData, BindingFlags.Static | BindingFlags.NonPublic)!;
            var adapter = new SpeedrunToolAdapter(field,
                field.FieldType.GetProperty(SpeedrunToolMembers.Time, BindingFlags.Instance | BindingFlags.Public)!,
                field.FieldType.GetProperty(SpeedrunToolMembers.ThisRunTimes, BindingFlags.Instance | BindingFlags.Public)!,
                manager.GetMethod(SpeedrunToolMembers.UpdateTimerState, BindingFlags.Static | BindingFlags.Public, null,
                    new[] { typeof(bool) }, null)!);
            // Compile looks up the readers by their names, so renaming a reader without updating
            // Compile throws here, and Resolve then returns an unavailable tool.
            Compile();
            return adapter;
        }
        catch (Exception e)
        {
            return new UnavailableSpeedrunTool($"Binding SpeedrunTool failed: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Every read in <see cref="SpeedrunToolAdapter"/> loads <c>Celeste.Mod.SpeedrunTool.*</c> types. Compiling the
    /// readers up front moves a failure to load them from the middle of a later read to the resolve, where its catch
    /// turns it into an unavailable tool with the reason.
    /// </summary>
    private static void Compile()
    {
        foreach (var method in new[]
                 {
                     nameof(ReadTimerType), nameof(ReadNumberOfRooms), nameof(ReadEndPointExists),
                     nameof(ReadReachedRoomIdEndPoint), nameof(ExportRoomTimesNow), nameof(PopupNow)
                 })
        {
            RuntimeHelpers.PrepareMethod(
                typeof(SpeedrunToolAdapter).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!
                    .MethodHandle);
        }
    }

    /// <summary>Registers the save/load hooks, returning the reason if SpeedrunTool refuses them.</summary>
    internal string? Attach(
        Action<Dictionary<Type, Dictionary<string, object?>>, Level> onSaveState,
        Action<Dictionary<Type, Dictionary<string, object?>>, Level> onLoadState,
        Action onClearState,
        Action<Level> onBeforeLoadState,
        Action<bool, bool> onUpdateTimerState)
    {
        try
        {
            // Passes only the save, load, clear and before-load callbacks; the two null arguments
            // register nothing in those positions.
            _saveLoadHandle = SaveLoadIntegration.RegisterSaveLoadAction!(
                onSaveState, onLoadState, onClearState, null, onBeforeLoadState, null);

            _onUpdateTimerState = onUpdateTimerState;
            // Detours UpdateTimerState(bool). The split count is sampled before and after the
            // original runs, so the second callback argument is true only when that call added a
            // run time: 3 entries before and 4 after gives true, while 3 and 3 gives false.
            _updateTimerStateHook = new Hook(_updateTimerState,
                new Action<Action<bool>, bool>((orig, endPoint) =>
                {
                    var splitsBefore = SplitCount;
                    orig(endPoint);
                    _onUpdateTimerState?.Invoke(endPoint, SplitCount > splitsBefore);
                }));
            return null;
        }
        catch (Exception e)
        {
            // Undoes a partial attach, such as a save/load registration that succeeded before the
            // Hook constructor threw, so nothing stays registered without an adapter to detach it.
            Detach();
            return $"Attaching to SpeedrunTool failed: {e.GetType().Name}: {e.Message}";
        }
    }

    internal void Detach()
    {
        // Guarded so Detach can run repeatedly, or after a failed registration, without passing
        // null to Unregister.
        if (_saveLoadHandle is not null)
        {
            SaveLoadIntegration.Unregister!(_saveLoadHandle);
        }
        _saveLoadHandle = null;

        _updateTimerStateHook?.Dispose();
        _updateTimerStateHook = null;
        _onUpdateTimerState = null;
    }

    public bool Available => true;
    public string? UnavailableReason => null;

    /// <summary>
    /// The cast in ReadTimerType holds only because FindMissing required both enums to have the
    /// same names, values and count.
    /// </summary>
    public RoomTimerMode TimerType => ReadTimerType();

    /// <summary>
    /// NoInlining keeps each SpeedrunTool type reference inside its own small method, the one
    /// Compile prepares, rather than spreading it into the calling property.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static RoomTimerMode ReadTimerType() => (RoomTimerMode)SrtSettings.Instance.RoomTimerType;

    public int NumberOfRooms => ReadNumberOfRooms();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int ReadNumberOfRooms() => SrtSettings.Instance.NumberOfRooms;

    /// <summary>
    /// Uses reflection because the field is non-public. A null data object, or a Time that is not a
    /// long, yields 0.
    /// </summary>
    public long CurrentRoomTime =>
        _currentRoomTimerData.GetValue(null) is { } data && _time.GetValue(data) is long t ? t : 0;

    /// <summary>
    /// The delegate is non-null here, because Resolve returns an unavailable tool when this export
    /// is missing.
    /// </summary>
    public bool TimerCompleted => RoomTimerIntegration.RoomTimerIsCompleted!();

    // The collection is Dictionary<string, long>, which we need not name: implementing ICollection finds its Count.
    public int SplitCount =>
        _currentRoomTimerData.GetValue(null) is { } data && _thisRunTimes.GetValue(data) is ICollection times ? times.Count : 0;

    public bool EndPointExists => ReadEndPointExists();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ReadEndPointExists() => SrtEndPoint.IsExist;

    public bool ReachedRoomIdEndPoint => ReadReachedRoomIdEndPoint();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ReadReachedRoomIdEndPoint() => SrtEndPoint.IsReachedRoomIdEndPoint;

    /// <summary>
    /// These two read the game scene directly and need nothing from SpeedrunTool. Outside a Level,
    /// they give null and false.
    /// </summary>
    public string? RoomName => (Engine.Scene as Level)?.Session?.Level;
    public bool LevelCompleted => Engine.Scene is Level { Completed: true };

    public string? SlotName
    {
        get
        {
            // Prefers the current export and falls back to the legacy one; when neither is bound,
            // SlotName returns null.
            var getSlotName = SaveLoadControlIntegration.GetSlotName ?? LegacySlotNameIntegration.GetSlotName;
            return getSlotName?.Invoke();
        }
    }

    public void ExportRoomTimes() => ExportRoomTimesNow();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ExportRoomTimesNow() => SrtManager.CmdExportRoomTimes();

    public void Popup(string message) => PopupNow(message);

    /// <summary>
    /// Passes null as the second argument of Show, whose signature FindMissing checked as taking
    /// two strings.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void PopupNow(string message) => SrtPopup.Show(message, null);
}
