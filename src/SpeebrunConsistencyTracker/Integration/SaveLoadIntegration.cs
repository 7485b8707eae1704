/*
 * Imports the SpeedrunTool save/load registration functions through MonoMod ModInterop, and the
 * delegate fields stay null until that import fills them.
 */
using System;
using System.Collections.Generic;
using MonoMod.ModInterop;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Integration;

[ModImportName("SpeedrunTool.SaveLoad")]
public static class SaveLoadIntegration
{
    /// <summary>
    /// Takes the save, load, clear, before-save, before-load and pre-clone callbacks, and returns
    /// the handle Unregister takes.
    /// </summary>
    public static Func<Action<Dictionary<Type, Dictionary<string, object?>>, Level>,
        Action<Dictionary<Type, Dictionary<string, object?>>, Level>, Action, Action<Level>, Action<Level>, Action,
        object> RegisterSaveLoadAction;

    public static Action<object> Unregister;
}
