/*
 * Draws the chart pointer on the HUD in each frame where a chart has claimed it, using one entity
 * for every screen. Charts call Request during their frame, and Render paints the claim that
 * matches the current frame.
 */
using Monocle;

namespace Celeste.Mod.CelesteCharts;

/// <summary>
/// Paints the pointer above whatever a game screen is drawing.
/// </summary>
/// <remarks>
/// Added once, not once per screen. The claim carries the pointer's shape and colours, so the
/// painter needs nothing else.
/// </remarks>
internal sealed class ChartCursor : Entity
{
    private readonly Sketch _sketch = new(new TextMetrics(_ => 0, 0f));

    public ChartCursor(int depth = ChartDepth.Cursor)
    {
        // The pause, frozen and transition update tags keep it active while the game is paused,
        // frozen or changing screens.
        Tag = Tags.HUD | Tags.Global | Tags.PauseUpdate | Tags.FrozenUpdate | Tags.TransitionUpdate;
        // A very low depth places it in front of other HUD entities.
        Depth = depth;
    }

    /// <summary>This frame's request for the pointer, drawn in the style's cursor colours.</summary>
    public static void Request(CursorShape shape, ChartStyle style) =>
        CursorClaim.Shared.Request(GameInput.Frame, shape, style.Cursor, style.CursorOutline);

    public override void Render()
    {
        base.Render();
        if (!CursorClaim.Shared.TryDraw(GameInput.Frame, out CursorShape shape, out Rgba fill, out Rgba halo, ChartLayer.Drawing))
            return;

        (float x, float y) = GameInput.Position();
        // Cleared first so only this frame's pointer is painted.
        _sketch.Clear();
        CursorArt.Paint(_sketch, shape, x, y, fill, halo);
        GameCanvas.Draw(_sketch);
    }
}
