namespace Celeste.Mod.CelesteCharts;

/// <summary>One of a set of ticks placed along an axis.</summary>
/// <typeparam name="T">What the tick is a tick of: a run's key, a percentage, whatever the axis is in.</typeparam>
/// <param name="Value">The value the tick marks.</param>
/// <param name="Label">The text shown at the tick.</param>
/// <param name="At">Where along the axis, in pixels.</param>

internal readonly record struct PlacedTick<T>(
    T Value,
    string Label,
    float At
);
