/*
 * Dialog text with values put in: a format key filled with arguments, a "label: value" pair, and a
 * count that reads one key for one and a format key for the rest.
 */
using System.Globalization;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Utility;

public static class DialogText
{
    /// <summary>The key's text with {0}, {1}... replaced by the arguments, numbers written the invariant way.</summary>
    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, Dialog.Clean(key), args);

    public static string LabelValue(string label, object value) => $"{label}: {value}";

    /// <summary>The one key for a count of 1, otherwise the format key with the count.</summary>
    public static string Count(int count, string oneKey, string manyFormatKey) =>
        count == 1 ? Dialog.Clean(oneKey) : Format(manyFormatKey, count);
}
