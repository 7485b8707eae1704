/*
 * Holds a premultiplied RGBA colour and converts it to and from hex text. Parsing builds an opaque
 * colour and then scales every channel by the parsed alpha through Times. ToHex divides that alpha
 * back out, so the text shown is the colour as written. The remaining members are fixed colours
 * and small queries: brightness, a contrasting text colour, and whether the colour is fully
 * transparent.
 */
using System;

namespace Celeste.Mod.CelesteCharts;

/// <summary>A colour with premultiplied alpha: the colour channels are stored already scaled by <see cref="A"/>.</summary>
public readonly record struct Rgba(byte R, byte G, byte B, byte A)
{
    public static readonly Rgba White        = new(255, 255, 255, 255);
    public static readonly Rgba Black        = new(0, 0, 0, 255);
    public static readonly Rgba LightGray    = new(211, 211, 211, 255);
    public static readonly Rgba Yellow       = new(255, 255, 0, 255);
    public static readonly Rgba Transparent  = new(0, 0, 0, 0);

    /// <summary>
    /// Clamps each int to 0..255, so 300 becomes 255 and -5 becomes 0. It does not premultiply, so
    /// a caller passing an alpha below 255 must already have scaled the colour channels.
    /// </summary>
    public Rgba(int r, int g, int b, int a = 255)
        : this(Channel(r), Channel(g), Channel(b), Channel(a))
    {
    }

    /// <summary>This colour, its alpha scaled by <paramref name="alpha"/>.</summary>
    public Rgba Times(float alpha)
    {
        // Clamping keeps every product within 0..255, so the byte casts cannot wrap.
        alpha = Math.Clamp(alpha, 0f, 1f);

        // Adding 0.5 before the truncating cast rounds to nearest. For example, 255 × 0.502 + 0.5
        // gives 128.
        return new((byte)((R * alpha) + 0.5f), (byte)((G * alpha) + 0.5f), (byte)((B * alpha) + 0.5f), (byte)((A * alpha) + 0.5f));
    }

    /// <summary>Parse "RRGGBB" or "RRGGBBAA" with an optional leading '#'. Returns false (leaving <paramref name="colour"/> invisible) for anything else.</summary>
    public static bool TryParseHex(string? hex, out Rgba colour)
    {
        // Set first so every false return leaves the all-zero colour, which IsInvisible reports as
        // invisible.
        colour = default;
        if (hex is null)
            return false;

        ReadOnlySpan<char> span = hex.AsSpan().Trim();
        if (span.Length > 0 && span[0] == '#')
            span = span[1..];

        // Reject bad lengths and bad characters up front, so the channel parse below can't throw.
        if (span.Length is not (6 or 8))
            return false;

        foreach (char c in span)
        {
            if (!Uri.IsHexDigit(c))
                return false;
        }

        int r = Convert.ToInt32(span[..2].ToString(), 16);
        int g = Convert.ToInt32(span[2..4].ToString(), 16);
        int b = Convert.ToInt32(span[4..6].ToString(), 16);
        // With six digits there is no alpha pair, so the colour is opaque.
        int a = span.Length == 8 ? Convert.ToInt32(span[6..8].ToString(), 16) : 0xff;

        // "FF000080" gives r = 255 and a = 128, which Times turns into (128, 0, 0, 128). ToHex
        // then gives 128 × 255/128 + 0.5 → "ff000080" again.
        colour = new Rgba(r, g, b, 0xff).Times(a / 255f);

        return true;
    }

    public static Rgba FromHex(string? hex, Rgba fallback) =>
        TryParseHex(hex, out Rgba parsed) ? parsed : fallback;

    /// <summary>"RRGGBB" for an opaque colour, "RRGGBBAA" otherwise, without the leading '#'.</summary>
    public string ToHex() => A == 0xff
        ? $"{R:x2}{G:x2}{B:x2}"
        : A == 0x00
        ? "00000000"
        // The channels are stored scaled by the alpha, so they must be divided back out rather than rejoined as they are.
        : $"{Channel((int)((R * (255f / A)) + 0.5f)):x2}{Channel((int)((G * (255f / A)) + 0.5f)):x2}{Channel((int)((B * (255f / A)) + 0.5f)):x2}{A:x2}";

    /// <summary>Perceived brightness, in [0, 1].</summary>
    public float Luma => ((0.2126f * R) + (0.7152f * G) + (0.0722f * B)) / 255f;

    /// <summary>Dark text over a light colour, and the other way round.</summary>
    public Rgba ContrastingText => Luma > 0.5f ? Black : White;

    /// <summary>
    /// The leading '#' is accepted by TryParseHex, so this text parses back.
    /// </summary>
    public override string ToString() => $"#{ToHex()}";

    /// <summary>
    /// True only when all four channels are zero, the same value as Transparent and default.
    /// </summary>
    public bool IsInvisible => A == 0 && R == 0 && G == 0 && B == 0;

    private static byte Channel(int value) => (byte)Math.Clamp(value, 0, 255);
}
