/*
 * Escapes a single field of a comma-separated file or a tab-separated paste.
 */
using System;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Export;

/// <summary>
/// The one rule a clipboard paste and a CSV file need in common: the same escaping, differing only in the character
/// that separates columns (a file reads commas, a paste into a spreadsheet reads tabs).
/// </summary>
public static class Csv
{
    public const char FileSeparator = ',';
    public const char ClipboardSeparator = '\t';

    public static string Field(string value, char separator = FileSeparator)
    {
        // Null and empty both give an empty field, never a pair of quotes.
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        // Only the chosen separator triggers quoting, so a comma in a tab-separated paste stays
        // bare. Inside quotes, each quote is doubled: a"b becomes "a""b".
        if (value.IndexOfAny([separator, '"', '\n', '\r']) < 0)
        {
            return value;
        }
        return $"\"{value.Replace("\"", "\"\"")}\"";
    }
}
