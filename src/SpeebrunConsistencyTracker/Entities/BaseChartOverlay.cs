/*
 * Holds the state that every chart overlay shares: a fixed 1820×900 frame centred on a 1920×1080
 * HUD, a set of hidden column indices, the pinned labels, and a one-shot flag asking for all pins
 * to be dropped. Subclasses draw the chart, hit-test elements and turn pin keys back into
 * geometry. When a chart is rebuilt, Replace moves the old chart's hidden columns and pins onto
 * the new one. If the run was renumbered, it discards them instead, because the old indices and
 * keys no longer match.
 */
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using Celeste.Mod.CelesteCharts;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Entities;

/// <summary>A hovered chart element: its label and screen anchor, an optional Key to find
/// it again after the chart changes, and an optional marker index (-1 for none).</summary>
public sealed record HoverInfo(string Label, Vector2 Anchor, string? Key = null, int Mark = -1);

/// <summary>The "?" card's words: its subtitle line, a paragraph on what the chart shows, and
/// its view-mouse reference.</summary>
public readonly record struct ChartHelp(string Subtitle, string About, string Mouse);

/// <summary>
/// Base class for chart overlays. Subclasses implement Render() to draw their specific content.
/// </summary>
public abstract class BaseChartOverlay
{
    /// <summary>
    /// The frame size is in HUD pixels. ChartBounds and the centring in the constructor both derive
    /// from these two values.
    /// </summary>
    protected readonly float width = 1820;
    protected readonly float height = 900;
    protected readonly float margin = 80;
    protected readonly float marginH = 90;

    /// <summary>Pinned Locate() results, persistent across chart rebuilds.</summary>
    public ChartPins Pins { get; } = new();

    /// <summary>
    /// Holds the column indices the user has hidden. A column index counts as hidden while it is in
    /// this set.
    /// </summary>
    protected readonly HashSet<int> _hiddenRooms = new HashSet<int>();

    protected string? title;
    protected readonly Vector2 position;

    /// <summary>
    /// This flag is raised by DropPins and cleared the first time TakeDroppedPins reads it, so each
    /// request is seen only once.
    /// </summary>
    private bool _dropPins;

    protected BaseChartOverlay(string title)
    {
        this.title = title;
        // Centres the frame on the 1920×1080 HUD. With the sizes above, the frame starts at (50,
        // 90).
        this.position = new Vector2((1920 - width) / 2f, (1080 - height) / 2f);
    }

    public abstract void Render();

    /// <summary>The screen rectangle the chart occupies — its backdrop, border,
    /// and header. Lets callers ask "does this point belong to the chart?"</summary>
    internal Rectangle ChartBounds => new((int)position.X, (int)position.Y, (int)width, (int)height);

    /// <summary>The words the chart's help card shows.</summary>
    internal abstract ChartHelp Help { get; }

    /// <summary>Read-only view of the indices of the hidden columns.</summary>
    internal IReadOnlyCollection<int> HiddenRooms => _hiddenRooms;

    /// <summary>Layout revision the pins are located against; the base never changes.</summary>
    internal virtual int Revision => 0;

    /// <summary>The element under the mouse — null when the mouse is on none.</summary>
    public virtual HoverInfo? HitTest(Vector2 mouseHudPos) => null;

    /// <summary>The element a stored pin's key names *now*, or null once it no longer exists.
    /// The chart's own half of re-pinning: ChartPins holds the keys, the chart knows how to turn
    /// each one back into geometry.</summary>
    public virtual HoverInfo? Locate(string key) => null;

    /// <summary>Highlight the given element. No-op by default.</summary>
    public virtual void DrawHighlight(HoverInfo info) { }

    /// <summary>Feed the chart's own controls one pointer sample. The base handles nothing
    /// and returns false.</summary>
    internal virtual bool UpdateControls(Pointer pointer) => false;

    /// <summary>Draw the chart's own controls; the base draws nothing.</summary>
    internal virtual void DrawControls() { }

    /// <summary>The cursor shape the chart wants; a crosshair by default.</summary>
    internal virtual CursorShape Cursor => CursorShape.Crosshair;

    /// <summary>Where the chart's tools start; the chart's right edge by default.</summary>
    internal virtual float ToolsLeft => ChartBounds.Right;

    /// <summary>
    /// Handle a click on the hovered element. Returns true if the chart
    /// consumed it, false otherwise.
    /// </summary>
    public virtual bool HandleClick(HoverInfo? hover) => false;

    /// <summary>Step the chart by the given number of steps. Returns true if the chart
    /// handled it; the base does not.</summary>
    internal virtual bool Step(int steps) => false;

    /// <summary>Called when the pointer leaves the chart; no-op by default.</summary>
    internal virtual void OnLeft() { }

    /// <summary>Where the chart's footer starts — just inside the chart's left edge.</summary>
    internal virtual float FootLeft => ChartBounds.X + 6f;

    /// <summary>Whether the chart has pins; false by default.</summary>
    public virtual bool HasPins => false;

    /// <summary>Flag that every pin should be dropped.</summary>
    protected void DropPins() => _dropPins = true;

    /// <summary>True if the pins were flagged to be dropped; resets the flag.</summary>
    internal bool TakeDroppedPins() { var dropped = _dropPins; _dropPins = false; return dropped; }

    /// <summary>Clear the chart's pins; no-op by default.</summary>
    public virtual void ClearPins() { }
    /// <summary>
    /// Shows every column again. Replace calls this when the run was renumbered.
    /// </summary>
    public virtual void ClearHiddenColumns() => _hiddenRooms.Clear();

    /// <summary>Bring `previous`'s view over to this chart. When the run was renumbered,
    /// the hidden columns and pins are cleared and the pins flagged to be dropped.</summary>
    internal void Replace(BaseChartOverlay previous, bool renumbered)
    {
        // The view is copied first and then cleared if needed. This keeps the order correct when a
        // subclass overrides TakeViewFrom, because a renumbering always ends with no hidden
        // columns and no pins.
        TakeViewFrom(previous);
        if (!renumbered)
            return;

        // After a renumbering, the old column indices and pin keys may point to different rooms,
        // so they are discarded rather than reused.
        ClearHiddenColumns();
        Pins.Clear();
        DropPins();
    }

    /// <summary>Take over the hidden columns and the pins of the previous chart.</summary>
    internal virtual void TakeViewFrom(BaseChartOverlay previous)
    {
        // This merges the previous set into the current one instead of replacing it. Any columns
        // this chart already hid stay hidden.
        _hiddenRooms.UnionWith(previous._hiddenRooms);
        // The pins keep their keys, but their markers are reset so the next Locate places them
        // against this chart.
        Pins.TakeFrom(previous.Pins);
    }

    public virtual void ToggleColumn(int columnIndex)
    {
        // Remove returns false when the index was absent. One lookup therefore decides whether the
        // column is shown or hidden.
        if (!_hiddenRooms.Remove(columnIndex))
            _hiddenRooms.Add(columnIndex);
    }

    /// <summary>
    /// Returns the index of the column under the mouse, or null. The base never reports a column.
    /// </summary>
    public virtual int? ColumnHitTest(Vector2 mousePos) => null;

    /// <summary>Whether the chart offers deleting runs; false by default.</summary>
    public virtual bool SupportsDeleteRuns => false;
}
