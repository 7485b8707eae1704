using System.Runtime.CompilerServices;
using Xunit;

// The mod, like the game, keeps its state in statics (the bound tool, the sessions, the settings).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Celeste.Mod.SpeebrunConsistencyTracker.Tests;

internal static class ModDialog
{
    /// <summary>The mod's dialog, read as the loader reads it before anything runs.</summary>
    [ModuleInitializer]
    internal static void Load() => Dialog.Load(Path.Combine(AppContext.BaseDirectory, "Dialog", "English.txt"));
}
