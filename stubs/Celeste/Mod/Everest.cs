/*
 * Stand-in for the mod loader (Everest): the list of loaded modules, the level events a mod
 * subscribes to, EverestModule with its settings saved and loaded as YAML under
 * Saves/modsettings-<Name>.celeste in the working folder, ButtonBinding, and Logger (to stdout).
 */
using Microsoft.Xna.Framework.Input;
using YamlDotNet.Serialization;

namespace Celeste.Mod;

public static class Everest
{
    public static List<EverestModule> Modules { get; } = new();

    public static class Events
    {
        public static class Level
        {
            public delegate void LoadLevelHandler(Celeste.Level level, Player.IntroTypes playerIntro, bool isFromLoader);

            /// <summary>A room of the level was loaded: from the loader when the level starts, else by a transition.</summary>
            public static event LoadLevelHandler OnLoadLevel;

            /// <summary>Once per level update, after the scene's entities updated.</summary>
            public static event Action<Celeste.Level> OnAfterUpdate;

            internal static void LoadLevel(Celeste.Level level, Player.IntroTypes intro, bool isFromLoader) =>
                OnLoadLevel?.Invoke(level, intro, isFromLoader);

            internal static void AfterUpdate(Celeste.Level level) => OnAfterUpdate?.Invoke(level);
        }
    }
}

public sealed class EverestModuleMetadata
{
    public string Name { get; set; }
    public Version Version { get; set; } = new(1, 0, 0);
}

public abstract class EverestModuleSettings
{
}

public abstract class EverestModule
{
    public EverestModuleMetadata Metadata { get; set; } = new();
    public virtual Type SettingsType => null;
    public EverestModuleSettings _Settings { get; set; }

    public abstract void Load();
    public abstract void Unload();

    public virtual void CreateModMenuSection(TextMenu menu, bool inGame, FMOD.Studio.EventInstance snapshot)
    {
    }

    private string SettingsPath => Path.Combine("Saves", $"modsettings-{Metadata.Name}.celeste");

    public virtual void LoadSettings()
    {
        if (SettingsType == null)
            return;
        _Settings = (EverestModuleSettings)Activator.CreateInstance(SettingsType);
        if (!File.Exists(SettingsPath))
            return;
        try
        {
            using var reader = new StreamReader(SettingsPath);
            _Settings = (EverestModuleSettings)new DeserializerBuilder().IgnoreUnmatchedProperties().Build()
                .Deserialize(reader, SettingsType) ?? _Settings;
        }
        catch (Exception e)
        {
            Logger.Log(LogLevel.Warn, "Everest", $"Failed to load the settings of {Metadata.Name}: {e.Message}");
        }
    }

    public virtual void SaveSettings()
    {
        if (_Settings == null)
            return;
        Directory.CreateDirectory("Saves");
        File.WriteAllText(SettingsPath, new SerializerBuilder().Build().Serialize(_Settings));
    }
}

/// <summary>A remappable binding: the keys and buttons that trigger it.</summary>
public sealed class ButtonBinding
{
    public List<Keys> Keys { get; set; } = new();
    public List<Buttons> Buttons { get; set; } = new();

    public ButtonBinding()
    {
    }

    public ButtonBinding(Buttons button, params Keys[] keys)
    {
        if (button != 0)
            Buttons.Add(button);
        Keys.AddRange(keys);
    }
}

public enum LogLevel
{
    Verbose,
    Debug,
    Info,
    Warn,
    Error,
}

public static class Logger
{
    public static void Log(LogLevel level, string tag, string message) =>
        Console.WriteLine($"({DateTime.Now:HH:mm:ss}) [{level}] {tag}: {message}");
}
