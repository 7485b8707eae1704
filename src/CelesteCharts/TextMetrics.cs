using System;

namespace Celeste.Mod.CelesteCharts;

/// <summary>How wide a piece of text is and how tall a line is, both at a scale of one.</summary>
internal sealed record TextMetrics(
    Func<string, float> Width,
    float LineHeight
)
{
    /// <summary>The width <paramref name="text"/> takes at <paramref name="scale"/>.</summary>
    public float WidthAt(string text, float scale) => Width(text) * scale;

    /// <summary>The height a line of text takes at <paramref name="scale"/>.</summary>
    public float HeightAt(float scale) => LineHeight * scale;
}
