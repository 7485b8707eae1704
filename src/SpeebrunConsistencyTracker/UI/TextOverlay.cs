/*
 * The HUD text overlay: while the mod and the overlay are on, one "name: value" entry per metric
 * switched on for the overlay, for the current session, stacked (vertical) or in a row
 * (horizontal), at the chosen corner, edge or centre, size and opacity. The menu's setters take
 * effect on the next frame.
 */
using System.Linq;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;
using Celeste.Mod.SpeebrunConsistencyTracker.Metrics;
using Celeste.Mod.SpeebrunConsistencyTracker.SessionManagement;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.SpeebrunConsistencyTracker.UI;

public sealed class TextOverlay : Entity
{
    private const float Margin = 24f;

    private static StatTextPosition _position;
    private static StatTextOrientation _orientation;
    private static int _size;
    private static int _alpha;

    public TextOverlay()
    {
        Tag = Tags.HUD | Tags.Global | Tags.PauseUpdate | Tags.FrozenUpdate;
        SpeebrunConsistencyTrackerModuleSettings settings = SpeebrunConsistencyTrackerModule.Settings;
        SetTextPosition(settings.TextPosition);
        SetTextOrientation(settings.TextOrientation);
        SetTextSize(settings.TextSize);
        SetTextAlpha(settings.TextAlpha);
    }

    public static void SetTextPosition(StatTextPosition position) => _position = position;
    public static void SetTextOrientation(StatTextOrientation orientation) => _orientation = orientation;
    /// <summary>0 to 100, from a third of the font's size to its full size.</summary>
    public static void SetTextSize(int size) => _size = size;
    /// <summary>0 to 100 percent opacity.</summary>
    public static void SetTextAlpha(int alpha) => _alpha = alpha;

    /// <summary>The overlay's text for the session: one entry per metric the overlay shows.</summary>
    internal static string Text(PracticeSession session) =>
        string.Join(_orientation == StatTextOrientation.Vertical ? "\n" : "   |   ",
            MetricEngine.Compute(session, MetricOutput.Overlay)
                .Where(m => m.Metric.OverlayName != null)
                .Select(m => $"{m.Metric.OverlayName(SpeebrunConsistencyTrackerModule.Settings)}: {m.Result.Value}"));

    public override void Render()
    {
        SpeebrunConsistencyTrackerModuleSettings settings = SpeebrunConsistencyTrackerModule.Settings;
        PracticeSession session = SessionManager.CurrentSession;
        if (!settings.Enabled || !settings.OverlayEnabled || session is null)
            return;
        string text = Text(session);
        if (text.Length == 0)
            return;

        // Positions run left to right, then top to bottom, so the column is the index mod 3 and the row the
        // index div 3; each picks the anchor's place and the text's justification alike.
        int column = (int)_position % 3, row = (int)_position / 3;
        Vector2 justify = new(column / 2f, row / 2f);
        Vector2 at = new(Margin + justify.X * (1920f - 2 * Margin), Margin + justify.Y * (1080f - 2 * Margin));
        float scale = (1f + _size / 50f) / 3f;
        float alpha = _alpha / 100f;
        ActiveFont.DrawOutline(text, at, justify, Vector2.One * scale, Color.White * alpha, 2f, Color.Black * alpha);
    }
}
