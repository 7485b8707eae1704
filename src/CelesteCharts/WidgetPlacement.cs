/*
 * Stores a widget's position relative to one screen corner, so the widget keeps its distance from
 * that corner when the screen size changes. Nearest turns a dragged rectangle into such a
 * placement, and Bounds turns it back into a rectangle. ToText and TryParse carry it through
 * settings as plain text.
 */
using System;
using System.Globalization;

namespace Celeste.Mod.CelesteCharts;

/// <summary>Where a widget rests: the screen corner it hangs from, its inset from that corner and its size.</summary>
internal readonly record struct WidgetPlacement(
    WidgetAnchor Anchor,
    float InX,
    float InY,
    float Width,
    float Height)
{
    /// <summary>The widget's rectangle on <paramref name="screen"/>.</summary>
    public Area Bounds(Area screen)
    {
        var right = Anchor is WidgetAnchor.TopRight or WidgetAnchor.BottomRight;
        var bottom = Anchor is WidgetAnchor.BottomLeft or WidgetAnchor.BottomRight;
        // A right anchor counts InX leftward from the screen's right edge: on a 1920 wide screen,
        // InX 20 and Width 300 put the left edge at 1600.
        return new Area(
            right ? screen.Right - InX - Width : screen.X + InX,
            bottom ? screen.Bottom - InY - Height : screen.Y + InY,
            Width,
            Height);
    }

    /// <summary>Anchors <paramref name="bounds"/> to the screen corner nearest its centre.</summary>
    public static WidgetPlacement Nearest(Area bounds, Area screen)
    {
        // Centres are compared, so a widget straddling the middle goes to whichever side holds
        // more than half of it.
        var right = bounds.X + bounds.Width / 2f > screen.X + screen.Width / 2f;
        var bottom = bounds.Y + bounds.Height / 2f > screen.Y + screen.Height / 2f;
        var anchor = (right, bottom) switch
        {
            (false, false) => WidgetAnchor.TopLeft,
            (true, false) => WidgetAnchor.TopRight,
            (false, true) => WidgetAnchor.BottomLeft,
            _ => WidgetAnchor.BottomRight,
        };
        var inX = right ? screen.Right - bounds.Right : bounds.X - screen.X;
        var inY = bottom ? screen.Bottom - bounds.Bottom : bounds.Y - screen.Y;
        // Insets are rounded to whole pixels while the size is kept as given.
        return new WidgetPlacement(anchor, MathF.Round(inX), MathF.Round(inY), bounds.Width, bounds.Height);
    }

    /// <summary>The placement as five space-separated values, for storing in settings.</summary>
    public string ToText() =>
        string.Create(CultureInfo.InvariantCulture, $"{Anchor} {InX:0} {InY:0} {Width:0} {Height:0}");

    /// <summary>Reads what <see cref="ToText"/> wrote; leaves <paramref name="placement"/> alone on failure.</summary>
    public static bool TryParse(string text, ref WidgetPlacement placement)
    {
        var parts = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Enum.IsDefined rejects numeric text that Enum.TryParse would still accept but that names
        // no anchor.
        if (parts.Length != 5
            || !Enum.TryParse<WidgetAnchor>(parts[0], out var anchor)
            || !Enum.IsDefined(anchor))
        {
            return false;
        }

        // Values parse into a scratch array, so a bad fourth value still leaves the placement
        // untouched.
        var values = new float[4];
        for (var i = 0; i < 4; i++)
        {
            // Negative and infinite values are rejected; zero passes.
            if (!float.TryParse(parts[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                || !float.IsFinite(values[i])
                || values[i] < 0f)
            {
                return false;
            }
        }

        placement = new WidgetPlacement(anchor, values[0], values[1], values[2], values[3]);
        return true;
    }
}
