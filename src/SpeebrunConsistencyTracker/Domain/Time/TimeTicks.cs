/*
 * Immutable tick count for game-clock times, with addition, subtraction, ordering, display
 * formatting and an implicit conversion to double for charts.
 */
using System;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;

/// <summary>A signed duration or instant on the game clock, in ticks (10,000,000 per second).
/// Wraps the raw tick count the game itself uses, and converts to a number only at the charting
/// boundary.</summary>
public readonly struct TimeTicks(long ticks) : IComparable<TimeTicks>
{
    public static readonly TimeTicks Zero = new(0);

    public long Ticks { get; } = ticks;

    public override string ToString()
    {
        // The magnitude is formatted and a '-' is put in front, so a negative time reads like its
        // positive counterpart.
        var t = TimeSpan.FromTicks(Math.Abs(Ticks));
        var sign = Ticks < 0 ? "-" : "";
        // There are three forms by size: 1.500 under a minute, 1:05.000 under an hour, and whole
        // hours beyond that, so 25 hours prints 25:00:00.000 instead of rolling over into days.
        return t.TotalHours >= 1
            ? $"{sign}{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}.{t.Milliseconds:D3}"
            : sign + t.ToString(
                t.TotalSeconds < 60 ? @"s\.fff" : @"m\:ss\.fff",
                System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Addition and subtraction work on the raw longs, so in an unchecked context a result outside
    /// the long range wraps around.
    /// </summary>
    public static TimeTicks operator +(TimeTicks a, TimeTicks b) => new(a.Ticks + b.Ticks);
    public static TimeTicks operator -(TimeTicks a, TimeTicks b) => new(a.Ticks - b.Ticks);

    public static bool operator <(TimeTicks a, TimeTicks b) => a.Ticks < b.Ticks;
    public static bool operator >(TimeTicks a, TimeTicks b) => a.Ticks > b.Ticks;
    public static bool operator <=(TimeTicks a, TimeTicks b) => a.Ticks <= b.Ticks;
    public static bool operator >=(TimeTicks a, TimeTicks b) => a.Ticks >= b.Ticks;

    /// <summary>
    /// Ordering uses the raw ticks, the same as the operators above, so sorting agrees with &lt;
    /// and &gt;.
    /// </summary>
    public int CompareTo(TimeTicks other) => Ticks.CompareTo(other.Ticks);

    /// <summary>The tick count, as a number, where a formula or an axis needs one.</summary>
    public static implicit operator double(TimeTicks t) => t.Ticks;
}
