/*
 * Reads a typed target time: m:ss.fff, m:ss, or plain seconds with or without a fraction.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Utility;

public static class TimeParser
{
    // Minutes then exactly two digits of seconds, or seconds alone; then an optional fraction of
    // one to three digits.
    private static readonly Regex TimeForm = new(@"^(?:(\d+):(\d{2})|(\d+))(?:\.(\d{1,3}))?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts "1:05.042", "1:05" and "65.042" (all 65 seconds, the first and last with 42 ms);
    /// the fraction is a decimal one, so ".5" is 500 ms. Refuses anything else, including a sign,
    /// seconds of 60 or more after a colon, and numbers too large to read.
    /// </summary>
    public static bool TryParseTime(string text, out TimeSpan time)
    {
        time = TimeSpan.Zero;
        Match match = TimeForm.Match(text ?? "");
        if (!match.Success)
            return false;

        bool hasMinutes = match.Groups[1].Success;
        if (!int.TryParse(hasMinutes ? match.Groups[1].Value : "0", NumberStyles.None, CultureInfo.InvariantCulture, out int minutes)
            || !int.TryParse(hasMinutes ? match.Groups[2].Value : match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int seconds))
            return false;
        if (hasMinutes && seconds >= 60)
            return false;

        // "5" is 500 ms and "05" 50 ms: the digits are padded on the right to three.
        int milliseconds = match.Groups[4].Success ? int.Parse(match.Groups[4].Value.PadRight(3, '0'), CultureInfo.InvariantCulture) : 0;
        time = TimeSpan.FromMinutes(minutes) + TimeSpan.FromSeconds(seconds) + TimeSpan.FromMilliseconds(milliseconds);
        return true;
    }
}
