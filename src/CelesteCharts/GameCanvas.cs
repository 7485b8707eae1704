/*
 * Turns sketches, lists of fill, line and text marks, into Monocle draw calls on whichever sprite
 * batch is open, optionally shifted, clipped to a window and faded. Every path ends in Draw(in
 * Mark), which applies the shared fade before DrawMark, so a per-call opacity and that fade
 * multiply: 0.5 and 0.5 scale the colours twice. Text measurement is cached per font and base
 * size, and FontVersion lets charts redo their layout when the active font changes.
 */
using System;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteCharts;

/// Draws sketches with the game's own sprite batch, so the overlays are in the coordinate
/// space and with the filtering of the frame they're drawn in.
internal static class GameCanvas {
    private static readonly TextMetricsCache _fontMetrics = new();
    /// <summary>
    /// Built only when the cache asks, from the active font's size at that moment; the width is the
    /// measured X and the height is the line height.
    /// </summary>
    private static readonly Func<TextMetrics> MeasureActiveFont = () => {
        PixelFontSize size = ActiveFont.FontSize;
        return new(text => size.Measure(text).X, size.LineHeight);
    };

    public static TextMetrics FontMetrics() =>
        _fontMetrics.For(ActiveFont.Font, ActiveFont.BaseSize, MeasureActiveFont);

    public static int FontVersion {
        get {
            // FontMetrics runs first so the version reflects the current font before it is read.
            FontMetrics();
            return _fontMetrics.Version;
        }
    }

    public static void Draw(Sketch sketch) {
        ReadOnlySpan<Mark> marks = sketch.Marks;
        for (int i = 0; i < marks.Length; i++) {
            Mark mark = marks[i];
            Draw(in mark);
        }
    }

    /// Draws what is visible of a sketch made in one space, moved by (dx, dy) and clipped
    /// to the window.
    public static void Draw(Sketch sketch, float dx, float dy, Area window) {
        ReadOnlySpan<Mark> marks = sketch.Marks;
        for (int i = 0; i < marks.Length; i++) {
            Mark mark = marks[i];
            if (Clip.To(window, in mark, dx, dy, out Mark clipped)) {
                Draw(in clipped);
            }
        }
    }

    /// <c>Draw</c>, faded by the opacity.
    public static void Draw(Sketch sketch, float dx, float dy, Area window, float opacity) {
        // Full opacity reuses the unfaded path without copying marks, and zero or less draws
        // nothing.
        if (opacity >= 1) {
            Draw(sketch, dx, dy, window);
            return;
        }
        if (opacity <= 0) {
            return;
        }
        ReadOnlySpan<Mark> marks = sketch.Marks;
        for (int i = 0; i < marks.Length; i++) {
            Mark mark = marks[i];
            if (Clip.To(window, in mark, dx, dy, out Mark clipped)) {
                Mark faded = clipped;
                // Both the fill and the outline colour are scaled, so outlined text fades evenly.
                faded.Colour = clipped.Colour.Times(opacity);
                faded.StrokeColour = clipped.StrokeColour.Times(opacity);
                Draw(in faded);
            }
        }
    }

    private static readonly FadeSetting _fade = new();

    /// <inheritdoc cref="FadeSetting.Value"/>
    public static float Fade {
        get => _fade.Value;
        set => _fade.Value = value;
    }

    /// <inheritdoc cref="FadeSetting.To"/>
    public static FadeScope FadeTo(float opacity) => _fade.To(opacity);

    /// <summary>
    /// A copy is made only when the shared fade is below 1; otherwise the mark goes through by
    /// reference untouched.
    /// </summary>
    public static void Draw(in Mark mark) {
        float fade = _fade.Value;
        if (fade < 1) {
            if (fade <= 0) {
                return;
            }
            Mark faded = mark;
            faded.Colour = mark.Colour.Times(fade);
            faded.StrokeColour = mark.StrokeColour.Times(fade);
            DrawMark(in faded);
        } else {
            DrawMark(in mark);
        }
    }

    private static void DrawMark(in Mark mark) {
        Color colour = ToColor(mark.Colour);
        switch (mark.Kind) {
            case MarkKind.Fill:
                // Width and height come from the two corners.
                Monocle.Draw.Rect(mark.X1, mark.Y1, mark.X2 - mark.X1, mark.Y2 - mark.Y1, colour);
                break;
            case MarkKind.Line:
                Monocle.Draw.Line(new(mark.X1, mark.Y1), new(mark.X2, mark.Y2), colour, mark.Thickness);
                break;
            case MarkKind.Text:
                // Text marks without text draw nothing.
                if (mark.Text is { } text) {
                    // A positive stroke draws an outline of that width in StrokeColour; otherwise
                    // the text is drawn plain.
                    if (mark.Stroke > 0) {
                        ActiveFont.DrawOutline(text, new(mark.X1, mark.Y1), Vector2.Zero, Vector2.One * mark.Scale, colour, mark.Stroke, ToColor(mark.StrokeColour));
                    } else {
                        ActiveFont.Draw(text, new(mark.X1, mark.Y1), Vector2.Zero, Vector2.One * mark.Scale, colour);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Channel-by-channel conversions between the sketch colour type and the framework colour.
    /// </summary>
    public static Color ToColor(Rgba colour) => new(colour.R, colour.G, colour.B, colour.A);

    public static Rgba ToRgba(Color colour) => new(colour.R, colour.G, colour.B, colour.A);
}
