/*
 * Imports the SpeedrunTool save-slot name getter from its current export through MonoMod
 * ModInterop, and the field stays null until filled.
 */
using System;
using MonoMod.ModInterop;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Integration;

[ModImportName("SpeedrunTool.SaveLoadControl")]
public static class SaveLoadControlIntegration
{
    public static Func<string> GetSlotName;
}
