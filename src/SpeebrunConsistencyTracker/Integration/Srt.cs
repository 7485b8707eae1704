/*
 * Owns the process-wide SpeedrunTool binding. Load resolves and attaches it at module load, and
 * Unload detaches it and replaces Tool, so later reads see an unavailable tool.
 */
using System;
using System.Collections.Generic;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Integration;

public static class Srt
{
    /// <summary>
    /// Set only when Attach succeeded, so Unload detaches exactly what was registered.
    /// </summary>
    private static SpeedrunToolAdapter? _attached;

    /// <summary>
    /// Resolves and attaches the tool. Logs a warning when it is unavailable rather than throwing, because a missing
    /// soft dependency is an expected state.
    /// </summary>
    public static void Load(
        Action<Dictionary<Type, Dictionary<string, object?>>, Level> onSaveState,
        Action<Dictionary<Type, Dictionary<string, object?>>, Level> onLoadState,
        Action onClearState,
        Action<Level> onBeforeLoadState,
        Action<bool, bool> onUpdateTimerState)
    {
        var tool = SpeedrunToolAdapter.Resolve();

        if (tool is SpeedrunToolAdapter adapter)
        {
            var attachFailure = adapter.Attach(onSaveState, onLoadState, onClearState, onBeforeLoadState, onUpdateTimerState);
            if (attachFailure is null)
            {
                _attached = adapter;
            }
            else
            {
                // An adapter whose attach failed is replaced, so Tool reports unavailable with
                // SpeedrunTool's refusal as the reason.
                tool = new UnavailableSpeedrunTool(attachFailure);
            }
        }

        Tool = tool;
        if (!tool.Available)
        {
            Logger.Log(LogLevel.Warn, nameof(SpeebrunConsistencyTracker),
                $"SpeedrunTool is unavailable, nothing will be recorded. {tool.UnavailableReason}");
        }
    }

    public static void Unload()
    {
        _attached?.Detach();
        _attached = null;
        // Reads of Tool after unload get neutral defaults rather than a detached adapter.
        Tool = new UnavailableSpeedrunTool("The module is unloaded.");
    }

    /// <summary>
    /// Never null. Before <see cref="Load"/> runs it reads as unavailable, so anything that runs ahead of resolution
    /// records nothing rather than dereferencing null.
    /// </summary>
    public static ISpeedrunTool Tool { get; internal set; } =
        new UnavailableSpeedrunTool("SpeedrunTool is not resolved yet: the module's Load has not run.");
}
