/*
 * The start: does the mod loader's part and no more. It registers the SpeedrunTool stand-in and
 * the mod (metadata from everest.yaml, dialog read, settings loaded, Load called), enters the
 * level and runs the game until the window closes, then saves their settings and unloads both.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.SpeebrunConsistencyTracker;
using Celeste.Mod.SpeedrunTool;
using Monocle;
using YamlDotNet.Serialization;

var folder = AppContext.BaseDirectory;
var yaml = new DeserializerBuilder().Build()
    .Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(folder, "everest.yaml")))[0];
var metadata = new EverestModuleMetadata { Name = (string)yaml["Name"], Version = new Version((string)yaml["Version"]) };
Dialog.Load(Path.Combine(folder, "Dialog", "English.txt"));

using var game = new Engine("SpeebrunConsistencyTracker");
EverestModule[] modules = [new SpeedrunToolModule(), new SpeebrunConsistencyTrackerModule { Metadata = metadata }];
foreach (var module in modules)
{
    Everest.Modules.Add(module);
    module.LoadSettings();
    module.Load();
}

Engine.Scene = new Level();
game.Run();

foreach (var module in modules.Reverse())
{
    module.SaveSettings();
    module.Unload();
}
