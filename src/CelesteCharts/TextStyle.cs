namespace Celeste.Mod.CelesteCharts;

/// <summary>How a run of text is drawn: its scale, its colour, and an optional stroke with its own colour.</summary>
internal record struct TextStyle(float Scale, Rgba Colour, float Stroke = 0f, Rgba StrokeColour = default);
