namespace Celeste.Mod.CelesteCharts;

/// <summary>
/// A value held within an inclusive range, as a utility method, not as a property or method of the value. Call where one is needed.
/// </summary>
internal static class Clamped
{
    /// <summary>
    /// Holds <paramref name="value"/> inside <paramref name="low"/>-<paramref name="high"/>.
    /// </summary>
    public static float Within(float value, float low, float high) =>
        Math.Max(low, Math.Min(high, value));
}
