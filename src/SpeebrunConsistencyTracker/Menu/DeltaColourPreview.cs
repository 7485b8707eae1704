/*
 * Renders a static menu row: a grey label on the left and four formatted sample deltas
 * right-aligned, each tinted by the current palette and faded with the menu's alpha. Width and
 * drawing both measure the same scaled texts, so the layout and the render stay in step.
 */
using System;
using Celeste.Mod.SpeebrunConsistencyTracker.Charts;
using Celeste.Mod.SpeebrunConsistencyTracker.Utility;
using Microsoft.Xna.Framework;
using TextMenu = Celeste.TextMenu;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Menu;

/// <summary>
/// A menu row showing the delta colour palette with sample values.
/// </summary>
/// <remarks>
/// Not clickable — it exists purely so the colours can be seen in the menu.
/// </remarks>
internal sealed class DeltaColourPreview : TextMenu.Item
{
    private const float ValueScale = 0.8f;
    private const float Gap = 32f;
    private const float LabelGap = 40f;
    private const float RightPadding = 28f;

    /// <summary>
    /// The order pairs with the colour array in Render: the two negatives get the ahead colours and
    /// the two positives the behind colours, so both arrays must keep four entries.
    /// </summary>
    private static readonly long[] Samples = [-12_000_000L, -3_000_000L, 4_000_000L, 15_000_000L];
    private static readonly string[] Texts = Array.ConvertAll(Samples, TrajectoryChart.FormatDev);

    private readonly string _label;

    public DeltaColourPreview(string label)
    {
        _label = label;
        Selectable = false;
    }

    public override float LeftWidth() => ActiveFont.Measure(_label!).X + LabelGap + SamplesWidth() + RightPadding;

    private static float SamplesWidth()
    {
        // Gaps sit only between values, so four samples add three gaps, 96 units.
        float width = Gap * (Texts.Length - 1);
        foreach (string text in Texts)
        {
            width += ActiveFont.Measure(text).X * ValueScale;
        }

        return width;
    }

    public override float Height() => ActiveFont.LineHeight;

    public override void Render(Vector2 position, bool highlighted)
    {
        float alpha = Container.Alpha;
        // Cubing makes the shadow fade faster than the text as the menu fades.
        Color shadow = Color.Black * (alpha * alpha * alpha);

        ActiveFont.DrawOutline(_label!, position, new Vector2(0f, 0.5f), Vector2.One, Color.Gray * alpha, 2f, shadow);

        ChartPalette palette = ChartPalette.Current;
        Color[] colors = [palette.Ahead, palette.AheadPale, palette.BehindPale, palette.Behind];

        // Starts where the samples just fit, ending RightPadding short of the container's right
        // edge.
        float x = position.X + Container.Width - RightPadding - SamplesWidth();
        for (int i = 0; i < Texts.Length; i++)
        {
            ActiveFont.DrawOutline(
                Texts[i],
                new Vector2(x, position.Y),
                new Vector2(0f, 0.5f),
                Vector2.One * ValueScale,
                colors[i] * alpha,
                2f,
                shadow);

            x += ActiveFont.Measure(Texts[i]).X * ValueScale + Gap;
        }
    }
}
