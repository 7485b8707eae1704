/*
 * Imports the SpeedrunTool save-slot name getter through MonoMod ModInterop, and the field stays
 * null until filled.
 */
using System;
using MonoMod.ModInterop;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Integration;

[ModImportName("SpeedrunTool.SaveLoad")]
public static class LegacySlotNameIntegration
{
    public static Func<string> GetSlotName;
}
