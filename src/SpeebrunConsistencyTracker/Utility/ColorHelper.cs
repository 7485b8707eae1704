/*
 * Converts colours to and from the RRGGBB text the settings store, and gives each ColorChoice its
 * colour.
 */
using System;
using Celeste.Mod.CelesteCharts;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Utility;

public static class ColorHelper
{
    /// <summary>"RRGGBB" in capitals, without a leading '#', as the settings' colour defaults are written; alpha is left out.</summary>
    public static string ToHex(Color color) => $"{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// Reads "RRGGBB" or "RRGGBBAA", with or without a leading '#' (as <see cref="Rgba.TryParseHex"/> does);
    /// any other text gives <paramref name="fallback"/>.
    /// </summary>
    public static Color FromHex(string hex, Color fallback) =>
        Rgba.TryParseHex(hex, out Rgba parsed) ? new Color(parsed.R, parsed.G, parsed.B, parsed.A) : fallback;

    /// <summary>
    /// The colour each choice names. Where a colour setting's default is one of them (Cyan, Orange,
    /// Blue, Gold, Purple, Green, Coral), it is that default.
    /// </summary>
    public static Color ToColor(this ColorChoice choice) => choice switch
    {
        ColorChoice.Cyan => Color.Cyan,
        ColorChoice.Orange => Color.Orange,
        ColorChoice.Blue => Color.RoyalBlue,
        ColorChoice.Gold => Color.Gold,
        ColorChoice.Purple => Color.MediumPurple,
        ColorChoice.Green => Color.LimeGreen,
        ColorChoice.Turquoise => Color.Turquoise,
        ColorChoice.Coral => Color.Coral,
        ColorChoice.Indigo => Color.Indigo,
        ColorChoice.Pink => Color.HotPink,
        ColorChoice.LightGreen => Color.LightGreen,
        ColorChoice.Yellow => Color.Yellow,
        // The two characters' hair colours.
        ColorChoice.MadelineRed => new Color(0xAC, 0x32, 0x32),
        ColorChoice.BadelinePurple => new Color(0x9B, 0x3F, 0xB5),
        _ => throw new ArgumentOutOfRangeException(nameof(choice), choice, null)
    };
}
