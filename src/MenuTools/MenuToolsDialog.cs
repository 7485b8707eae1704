/*
 * Looks up a prefixed dialog key and returns the given English text when the key is missing.
 */
namespace Celeste.Mod.MenuTools;

internal static class MenuToolsDialog {
    internal const string Prefix = "SPEEBRUNCONSISTENCYTRACKER_MENUTOOLS_";

    internal static string Get(string key, string english) {
        string full = Prefix + key;
        return Dialog.Has(full) ? Dialog.Clean(full) : english;
    }
}
