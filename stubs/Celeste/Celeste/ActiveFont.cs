/*
 * Stand-in for the game's ActiveFont and Monocle's PixelFont: text drawn and measured through
 * FontStashSharp from Debian's DejaVu Sans (fonts-dejavu-core), at a base size of 64 px.
 */
using FontStashSharp;
using Microsoft.Xna.Framework;
using Monocle;

namespace Monocle
{
    /// <summary>
    /// Has no members in this stub, unlike Monocle's PixelFont, which holds the font's face and its
    /// sizes.
    /// </summary>
    public sealed class PixelFont
    {
    }

    public sealed class PixelFontSize(SpriteFontBase font)
    {
        internal SpriteFontBase Font { get; } = font;
        public float LineHeight => Font.LineHeight;
        public Vector2 Measure(string text) => string.IsNullOrEmpty(text) ? Vector2.Zero : Font.MeasureString(text);
    }
}

namespace Celeste
{
    public static class ActiveFont
    {
        private const string FontPath = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

        private static PixelFontSize _size;

        public static PixelFont Font { get; } = new();
        public static float BaseSize => 64f;

        /// <summary>
        /// Loads the font file once, on first use, and keeps that one size. The game's ActiveFont
        /// instead takes its font and size from the current dialog language.
        /// </summary>
        public static PixelFontSize FontSize
        {
            get
            {
                if (_size == null)
                {
                    var system = new FontSystem();
                    system.AddFont(File.ReadAllBytes(FontPath));
                    _size = new PixelFontSize(system.GetFont(BaseSize));
                }
                return _size;
            }
        }

        public static float LineHeight => FontSize.LineHeight;

        public static Vector2 Measure(string text) => FontSize.Measure(text);

        public static void Draw(string text, Vector2 position, Color color) =>
            Draw(text, position, Vector2.Zero, Vector2.One, color);

        public static void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var origin = Measure(text) * justify;
            FontSize.Font.DrawText(Monocle.Draw.SpriteBatch, text, position, color, 0f, origin, scale);
        }

        public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color,
            float stroke, Color strokeColor)
        {
            if (string.IsNullOrEmpty(text))
                return;
            for (var dx = -1; dx <= 1; dx++)
            {
                for (var dy = -1; dy <= 1; dy++)
                {
                    if (dx != 0 || dy != 0)
                        Draw(text, position + new Vector2(dx, dy) * stroke, justify, scale, strokeColor);
                }
            }
            Draw(text, position, justify, scale, color);
        }
    }
}
