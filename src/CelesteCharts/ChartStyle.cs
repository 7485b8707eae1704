/*
 * Defines an immutable chart theme as a record whose init-only properties hold colours, palettes,
 * text styles, stroke widths and spacing, with three shared presets built from object
 * initialisers; HighContrast and ColourBlind set only some properties and take the defaults for
 * the rest. Scaled and Outlined each return a new style made by a with-expression that replaces
 * only the text styles or lengths they handle, so the two can be chained. Order matters when
 * chaining: Outlined then Scaled scales and rounds the new stroke, while Scaled then Outlined
 * leaves the stroke at exactly the value passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.CelesteCharts
{
    /// <summary>
    /// Every colour a chart uses. Any tint of these can later be computed with
    /// <see cref="Rgba.Times(float)"/>.
    /// </summary>
    internal sealed record ChartStyle
    {
        /// <summary>ChartStyle: dark background panel.</summary>
        public Rgba Panel { get; init; } = Rgba.Black.Times(0.8f);

        /// <summary>ChartStyle: background grid lines.</summary>
        public Rgba Grid { get; init; } = Rgba.White.Times(0.08f);

        /// <summary>ChartStyle: axis lines and labels.</summary>
        public Rgba Axis { get; init; } = new Rgba(0x6E, 0x6E, 0x6E);

        /// <summary>ChartStyle: plotted data (line, bar, point and pie fill).</summary>
        public Rgba Data { get; init; } = new Rgba(0x64, 0x95, 0xED);

        /// <summary>ChartStyle: marker, segment or point under the cursor.</summary>
        public Rgba Hovered { get; init; } = Rgba.White;

        /// <summary>ChartStyle: the accent colour, a gold yellow.</summary>
        public Rgba Accent { get; init; } = new Rgba(0xFF, 0xD7, 0x00);

        /// <summary>ChartStyle: reference and mean lines.</summary>
        public Rgba Reference { get; init; } = new Rgba(0x40, 0xE0, 0xD0);

        /// <summary>ChartStyle: the repeating line-chart series palette (Okabe-Ito).</summary>
        public IReadOnlyList<Rgba> Series { get; init; } = new[]
        {
            new Rgba(0x56, 0xB4, 0xE9), new Rgba(0xE6, 0x9F, 0x00), new Rgba(0x00, 0x9E, 0x73), new Rgba(0xF0, 0xE4, 0x42),
            new Rgba(0x00, 0x72, 0xB2), new Rgba(0xD5, 0x5E, 0x00), new Rgba(0xCC, 0x79, 0xA7),
        };

        /// <summary>ChartStyle: the ordered gradient, light to dark.</summary>
        public IReadOnlyList<Rgba> Ordered { get; init; } = new[]
        {
            new Rgba(0xFF, 0xED, 0xA0), new Rgba(0xFE, 0xB2, 0x4C), new Rgba(0xF0, 0x3B, 0x20), new Rgba(0xA0, 0x00, 0x26),
        };

        /// <summary>ChartStyle: the box chart's box fill, the data colour semi-transparent.</summary>
        public Rgba BoxFill { get; init; } = new Rgba(0x64, 0x95, 0xED).Times(0.5f);

        /// <summary>ChartStyle: the box chart's median line.</summary>
        public Rgba Median { get; init; } = new Rgba(0xFF, 0xD7, 0x00);

        /// <summary>ChartStyle: outlier points.</summary>
        public Rgba Outlier { get; init; } = new Rgba(0xFF, 0x45, 0x00);

        /// <summary>ChartStyle: graph cursor fill.</summary>
        public Rgba Cursor { get; init; } = Rgba.Yellow;

        /// <summary>ChartStyle: graph cursor outline; transparent by default.</summary>
        public Rgba CursorOutline { get; init; } = Rgba.Transparent;

        /// <summary>ChartStyle: tooltip panel fill.</summary>
        public Rgba TooltipBack { get; init; } = Rgba.Black.Times(0.9f);

        /// <summary>ChartStyle: tooltip inner horizontal padding, in virtual pixels.</summary>
        public float TooltipPadX { get; init; } = 4f;

        /// <summary>ChartStyle: tooltip inner vertical padding, in virtual pixels.</summary>
        public float TooltipPadY { get; init; } = 0f;

        /// <summary>ChartStyle: minimum horizontal gap between the tooltip's name and value columns, in virtual pixels.</summary>
        public float TooltipColumnGap { get; init; } = 12f;

        /// <summary>ChartStyle: tooltip text alignment across its block.</summary>
        public float TooltipAlign { get; init; } = 0f;

        /// <summary>ChartStyle: the chrome panel fill.</summary>
        public Rgba ChromeBack { get; init; } = Rgba.Black.Times(0.9f);

        /// <summary>ChartStyle: the active text colour.</summary>
        public Rgba ActiveText { get; init; } = Rgba.White;

        /// <summary>ChartStyle: the chart caption text.</summary>
        public Rgba CaptionText { get; init; } = Rgba.LightGray;

        /// <summary>ChartStyle: the title bar's front colour.</summary>
        public Rgba TitleBarFront { get; init; } = Rgba.White.Times(0.14f);

        /// <summary>ChartStyle: the title bar's back colour.</summary>
        public Rgba TitleBarBack { get; init; } = Rgba.White.Times(0.06f);

        /// <summary>ChartStyle: text at the chart title size.</summary>
        public TextStyle Title { get; init; } = new TextStyle(0.45f, Rgba.White);

        /// <summary>ChartStyle: text at the axis label size.</summary>
        public TextStyle Label { get; init; } = new TextStyle(0.35f, Rgba.LightGray);

        /// <summary>ChartStyle: text at the tooltip size.</summary>
        public TextStyle Tooltip { get; init; } = new TextStyle(0.35f, Rgba.Yellow);

        /// <summary>ChartStyle: the section header text.</summary>
        public TextStyle Header { get; init; } = new TextStyle(0.35f, Rgba.White);

        /// <summary>ChartStyle: the stat-line text.</summary>
        public TextStyle Stat { get; init; } = new TextStyle(1.4f, Rgba.White);

        /// <summary>ChartStyle: the axis strokes, in virtual pixels.</summary>
        public float AxisThickness { get; init; } = 1f;

        /// <summary>ChartStyle: the reference stroke, in virtual pixels.</summary>
        public float ReferenceThickness { get; init; } = 1f;

        /// <summary>ChartStyle: the plotted data strokes, in virtual pixels.</summary>
        public float LineThickness { get; init; } = 2f;

        /// <summary>ChartStyle: marker and point diameters, in virtual pixels.</summary>
        public float PointSize { get; init; } = 6f;

        /// <summary>ChartStyle: the dash length of a reference or mean line, in virtual pixels.</summary>
        public float Dash { get; init; } = 8f;

        /// <summary>ChartStyle: the gap between an axis and its tick labels, in virtual pixels.</summary>
        public float LabelGap { get; init; } = 8f;

        /// <summary>ChartStyle: the length of an axis tick, in virtual pixels.</summary>
        public float TickLength { get; init; } = 6f;

        /// <summary>ChartStyle: the breathing room between two axis labels, in virtual pixels.</summary>
        public float LabelSpacing { get; init; } = 6f;

        /// <summary>
        /// Every size in the style, scaled - every virtual pixel length and every text scale.
        /// 1 and anything non-positive return the style as is.
        /// </summary>
        public ChartStyle Scaled(float factor)
        {
            // A factor of exactly 1, or any factor at or below zero, returns this same instance
            // rather than a copy. A caller asking for a scaled preset such as Default can
            // therefore get the shared static object itself back.
            if (factor <= 0f || factor == 1f) return this;
            // The with-expression carries colours, palettes and TooltipAlign over unchanged; only
            // the five text styles and the pixel lengths are rewritten. Each length is rounded to
            // a whole virtual pixel with MathF.Round, which rounds halves to even, and only the
            // three stroke widths are kept at least 1. At factor 0.5, AxisThickness 0.5 rounds to
            // 0 and is lifted to 1, PointSize 6 becomes 3, TooltipPadX 4 becomes 2 and TooltipPadY
            // stays 0. At factor 0.05, PointSize 0.3 rounds to 0 because no floor applies to it.
            return this with
            {
                Title = ScaledText(Title, factor),
                Label = ScaledText(Label, factor),
                Tooltip = ScaledText(Tooltip, factor),
                Header = ScaledText(Header, factor),
                Stat = ScaledText(Stat, factor),
                TooltipPadX = MathF.Round(TooltipPadX * factor),
                TooltipPadY = MathF.Round(TooltipPadY * factor),
                TooltipColumnGap = MathF.Round(TooltipColumnGap * factor),
                LineThickness = MathF.Max(1f, MathF.Round(LineThickness * factor)),
                AxisThickness = MathF.Max(1f, MathF.Round(AxisThickness * factor)),
                ReferenceThickness = MathF.Max(1f, MathF.Round(ReferenceThickness * factor)),
                PointSize = MathF.Round(PointSize * factor),
                Dash = MathF.Round(Dash * factor),
                LabelGap = MathF.Round(LabelGap * factor),
                TickLength = MathF.Round(TickLength * factor),
                LabelSpacing = MathF.Round(LabelSpacing * factor),
            };
        }

        /// <summary>
        /// Scales one text style for Scaled. The Scale factor is multiplied in without rounding,
        /// unlike every other size here, while the stroke is rounded and floored like the line
        /// widths.
        /// </summary>
        private static TextStyle ScaledText(TextStyle text, float factor)
        {
            TextStyle scaled = text;
            scaled.Scale *= factor;
            // A positive stroke is multiplied by the factor, rounded, and kept at least 1. Stroke
            // 2 at factor 0.2 gives 0.4, which rounds to 0 and is lifted to 1, and at factor 1.5
            // it gives 3. A zero or negative stroke comes out as exactly 0 at any factor, so
            // scaling never adds an outline that was not set.
            scaled.Stroke = text.Stroke > 0f ? MathF.Max(1f, MathF.Round(text.Stroke * factor)) : 0f;
            return scaled;
        }

        /// <summary>
        /// Every text's stroke set to a thickness and colour; the colour defaults to black.
        /// </summary>
        public ChartStyle Outlined(float stroke = 2f, Rgba? colour = null)
        {
            // A null colour falls back to black. The stroke is used exactly as passed: it is not
            // rounded, floored or checked for sign, unlike the stroke handling in Scaled.
            Rgba stroking = colour ?? Rgba.Black;
            // On each of the five text styles only Stroke and StrokeColour are set, so each keeps
            // its own Scale and text colour. Title, for example, keeps 0.45 and white in the
            // default theme.
            TextStyle title = Title; title.Stroke = stroke; title.StrokeColour = stroking;
            TextStyle label = Label; label.Stroke = stroke; label.StrokeColour = stroking;
            TextStyle tooltip = Tooltip; tooltip.Stroke = stroke; tooltip.StrokeColour = stroking;
            TextStyle header = Header; header.Stroke = stroke; header.StrokeColour = stroking;
            TextStyle stat = Stat; stat.Stroke = stroke; stat.StrokeColour = stroking;
            // Every property other than the five text styles is taken from this style unchanged. A
            // later Scaled call on the result will scale the stroke set here: stroke 2 at factor
            // 0.5 becomes 1, and at factor 2 it becomes 4.
            return this with { Title = title, Label = label, Tooltip = tooltip, Header = header, Stat = stat };
        }

        /// <summary>ChartStyle: the default theme.</summary>
        public static readonly ChartStyle Default = new ChartStyle();

        /// <summary>
        /// ChartStyle: high contrast - near-black panel with white and light-grey marks, thicker lines,
        /// bigger markers and a brighter title bar.
        /// </summary>
        public static readonly ChartStyle HighContrast = new ChartStyle
        {
            Panel = Rgba.Black.Times(0.95f),
            Grid = Rgba.White.Times(0.16f),
            Axis = new Rgba(0xB4, 0xB4, 0xB4),
            Data = new Rgba(0x78, 0xB4, 0xFF),
            Label = new TextStyle(0.35f, Rgba.White),
            LineThickness = 3f,
            PointSize = 8f,
            ChromeBack = Rgba.Black,
            ActiveText = Rgba.White,
            CaptionText = Rgba.White,
            TitleBarFront = Rgba.White.Times(0.24f),
            TitleBarBack = Rgba.White.Times(0.1f),
        };

        /// <summary>
        /// ChartStyle: colour-blind safe - Okabe-Ito hues for the data, box fill, accent, median,
        /// reference and outlier marks.
        /// </summary>
        public static readonly ChartStyle ColourBlind = new ChartStyle
        {
            Data = new Rgba(0x56, 0xB4, 0xE9),
            BoxFill = new Rgba(0x56, 0xB4, 0xE9).Times(0.5f),
            Accent = new Rgba(0xE6, 0x9F, 0x00),
            Median = new Rgba(0xE6, 0x9F, 0x00),
            Reference = new Rgba(0x00, 0x9E, 0x73),
            Outlier = new Rgba(0xD5, 0x5E, 0x00),
        };
    }
}
