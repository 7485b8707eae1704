namespace Celeste.Mod.CelesteCharts
{
    /// <summary>One mark a ruler can carry, and what to write beside it.</summary>
    internal readonly record struct Tick<T>(T Value, string Label);
}
