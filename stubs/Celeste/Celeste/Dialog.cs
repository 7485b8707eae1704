/*
 * Stand-in for the game's Dialog: the KEY= text lines of each loaded mod's Dialog/English.txt
 * (a line starting with # is a comment). A missing key reads as {KEY}, as in the game.
 */
namespace Celeste;

public sealed class Language
{
}

public static class Dialog
{
    private static readonly Dictionary<string, string> Lines = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads one mod's dialog file; later files add to and override earlier ones.</summary>
    public static void Load(string path)
    {
        foreach (var line in File.ReadAllLines(path))
        {
            var equals = line.IndexOf('=');
            if (line.TrimStart().StartsWith('#') || equals <= 0)
                continue;
            Lines[line[..equals].Trim()] = line[(equals + 1)..].Trim().Replace("{n}", "\n");
        }
    }

    public static bool Has(string name, Language language = null) => name != null && Lines.ContainsKey(name);

    public static string Clean(string name, Language language = null) =>
        name != null && Lines.TryGetValue(name, out var text) ? text : $"{{{name}}}";
}
