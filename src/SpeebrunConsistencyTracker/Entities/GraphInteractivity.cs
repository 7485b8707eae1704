/*
 * Drives one chart overlay per frame. Each Update lays out the navigation, clear and delete bars
 * and the help hint, decides whether the pointer is over any of that chrome, hit-tests the plot
 * for a hover, resolves the pins, and turns a click into a GraphInteraction. Render then draws the
 * highlights, the controls and the tooltips. All state is static and shared, so only one overlay
 * is tracked at a time, and Update must run before Render so the placement and the _showDelete and
 * _showClear flags are set. The tooltip sketch is rebuilt only while _tipsStale is set by a hover,
 * pin or overlay change.
 */
using Celeste.Mod.CelesteCharts;
using Celeste.Mod.SpeebrunConsistencyTracker.Charts;
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Entities;

/// <summary>The chart's on-canvas controls, hover tooltip, and pin ledger, set out for any
/// renderer. Pointer coordinates are canvas space.</summary>
public static class GraphInteractivity
{
    /// <summary>
    /// Bounds used to keep the bars, the hint and the tooltips on screen; canvas space is taken as
    /// 1920 by 1080.
    /// </summary>
    private static readonly Area Screen = new(0f, 0f, 1920f, 1080f);
    /// <summary>
    /// A point far off the canvas, so hit tests made with it find nothing; this is how hovering
    /// chrome keeps the plot from hovering underneath.
    /// </summary>
    private static readonly Vector2 Nowhere = new(-9999f, -9999f);
    private static readonly ButtonBar _nav = new(CaptureIds.Nav);
    private static readonly ButtonBar _deleteBar = new(CaptureIds.Delete);
    private static readonly ButtonBar _clearBar = new(CaptureIds.ClearPins);
    /// <summary>
    /// Each button is created once on its bar. The clear and delete labels start blank and are set
    /// in Place, which runs before any bar is drawn.
    /// </summary>
    private static readonly BarButton _clear = _clearBar.Action(" ");
    private static readonly BarButton _back = _nav.Action("<");
    private static readonly BarButton _next = _nav.Action(">");
    private static readonly BarButton _delete = _deleteBar.Action(" ");
    /// <summary>
    /// Hint cards keyed by the joined help keys, so an overlay whose help matches an earlier one
    /// reuses that card instead of building a new one.
    /// </summary>
    private static readonly Dictionary<string, HintCard> _hints = new();

    /// <summary>A pointer that stays at <c>Nowhere</c> and never clicks; the controls are fed it
    /// when the mouse is taken or when the pointer is over the hint.</summary>
    private static readonly Pointer _away = new();

    /// <summary>
    /// _placedFor, _placed and the _placed* values are the cache key Place checks. _pinsFor is kept
    /// apart because LocatePins sets it on its own, and Leave resets both.
    /// </summary>
    private static BaseChartOverlay _placedFor;
    private static BaseChartOverlay _pinsFor;
    private static bool _placed;
    private static bool _showDelete;
    private static bool _showClear;
    private static float _placedLeft;
    private static float _placedFoot;
    private static ChartHelp _placedHelp;
    private static HintCard _hint;

    /// <summary>
    /// _mouseTaken keeps Render from requesting the chart cursor; _tips holds the painted tooltips
    /// and is rebuilt only while _tipsStale is set.
    /// </summary>
    private static bool _mouseTaken;
    private static Sketch _tips;
    private static bool _tipsStale = true;

    /// <summary>The items pinned on the overlay whose pins were last located, or none.</summary>
    public static IReadOnlyList<HoverInfo> PinnedItems => _pinsFor?.Pins.Items ?? [];

    /// <summary>The live hover of the overlay <c>Update</c> was last called with, or null.</summary>
    public static HoverInfo CurrentHover { get; private set; }

    private static void Place(BaseChartOverlay overlay)
    {
        // Lay the controls out again only when the overlay, its tools edge, its help or its foot change.
        var toolsLeft = overlay.ToolsLeft;
        var help = overlay.Help;
        var footLeft = overlay.FootLeft;
        if (_placed && ReferenceEquals(overlay, _placedFor) && toolsLeft == _placedLeft &&
            help == _placedHelp && footLeft == _placedFoot)
        {
            return;
        }
        // All the cached values are stored before layout, so a repeat call with the same inputs
        // returns at the check above.
        _placedFoot = footLeft;
        _placedLeft = toolsLeft;
        _placedHelp = help;
        var bounds = overlay.ChartBounds;
        _placed = true;
        _placedFor = overlay;

        var style = SctChartStyle.Current;
        var metrics = GameCanvas.FontMetrics();
        // The navigation bar is centred under the plot: horizontal anchor 0.5, top edge 8 below
        // the plot's bottom.
        var navCenter = bounds.X + bounds.Width / 2f;
        var navTop = bounds.Bottom + 8f;

        _nav.Place(metrics, style, navCenter, navTop, 0.5f, 0f, Screen);
        _delete.Label = Dialog.Clean("SCT_CHART_DELETE");
        _delete.Colour = GameCanvas.ToRgba(Color.Crimson);
        _clear.Label = Dialog.Clean("SCT_CHART_CLEAR_PINS");
        // The clear and delete bars are bottom-anchored just inside the plot's bottom, starting at
        // the foot. Delete must be placed after clear because its left edge is the clear bar's
        // right edge plus 8.
        _clearBar.Place(metrics, style, footLeft, bounds.Bottom - 6f, 0f, 1f, Screen);
        _deleteBar.Place(metrics, style, _clearBar.Bounds.Right + 8f, bounds.Bottom - 6f, 0f, 1f, Screen);

        // Two help objects with the same About and Mouse keys share one card.
        var key = help.About + help.Mouse;
        if (!_hints.TryGetValue(key, out _hint))
        {
            // The card lists the About lines, then an empty line, then the Mouse lines; its open
            // state is read from and written back to ChartOptions.HelpOpen.
            _hints[key] = _hint = new HintCard(
                Dialog.Clean("SCT_CHART_HINT_TITLE"),
                [..Lines(help.About), "", ..Lines(help.Mouse)],
                Dialog.Clean("SCT_CHART_HINT_CLOSE"),
                CaptureIds.Hint)
            {
                OpensOnHover = true,
                StartsOpen = ChartOptions.HelpOpen,
                OnOpenChanged = open => ChartOptions.HelpOpen = open
            };
        }
        // The hint is placed again on every layout, inset 6 from the plot's top-left corner.
        _hint.PlaceIn(metrics, style, new Area(bounds.X, bounds.Y, bounds.Width, bounds.Height),
            WidgetAnchor.TopLeft, 6f, 6f);
    }

    /// <summary>
    /// The translated text is split on '|' with whitespace trimmed, so "A | B" gives the lines "A"
    /// and "B".
    /// </summary>
    private static string[] Lines(string key) => Dialog.Clean(key).Split('|', System.StringSplitOptions.TrimEntries);

    /// <summary>Drives the controls, the hover and the pins for one overlay, and returns what a click
    /// asks of it: switch runs, delete runs, or nothing.</summary>
    /// <param name="overlay">The overlay being drawn, or null for none.</param>
    /// <param name="mouseTaken">When true and an overlay is given, the controls and the canvas see a
    /// pointer that stays off the canvas, so nothing hovers or clicks.</param>
    public static GraphInteraction Update(BaseChartOverlay overlay, bool mouseTaken = false)
    {
        var raw = GameInput.Current();
        // _away is refreshed every frame with the current time but no buttons and an off-canvas
        // position.
        _away.Update(new PointerInput(Nowhere.X, Nowhere.Y, false, false, false, 0, false, false, false, raw.Input.Seconds));
        _mouseTaken = mouseTaken && overlay != null;
        // When the mouse is taken, everything below sees _away, so nothing hovers or clicks.
        var pointer = _mouseTaken ? _away : raw;

        if (overlay == null)
        {
            // With no overlay, the hover is dropped (marking the tooltips stale if one existed),
            // and placement and pins are left as they are.
            SetHover(null);
            return GraphInteraction.None;
        }
        Place(overlay);
        var pins = overlay.Pins;
        // Delete needs at least one pinned item. Clear is also offered when the overlay reports
        // pins of its own through HasPins.
        _showDelete = pins.Count > 0 && overlay.SupportsDeleteRuns;
        _showClear = pins.Count > 0 || overlay.HasPins;
        // The hint gets the real pointer so it can open on hover; the other controls check
        // overHint first.
        _hint.Update(pointer);
        // The hint stands above the plot, so a click inside it must not reach a pin or a column.
        var overHint = _hint.Contains(pointer.X, pointer.Y);
        // While the pointer is over the hint, the bars and the overlay's own controls see _away,
        // so the hint shields them all.
        var shielded = overHint ? _away : pointer;

        _nav.Update(shielded);
        if (_showDelete)
        {
            _deleteBar.Update(shielded);
        }
        if (_showClear)
        {
            _clearBar.Update(shielded);
        }

        // True when the pointer is over one of the overlay's own controls, which counts as chrome.
        var overControls = overlay.UpdateControls(shielded);
        // Pins the overlay asks to drop are cleared before the hover and pins are located, so this
        // frame's tooltips already reflect it.
        if (overlay.TakeDroppedPins())
        {
            ClearPins(overlay);
        }
        var chrome = overControls || overHint || _nav.Contains(pointer.X, pointer.Y) ||
                     (_showDelete && _deleteBar.Contains(pointer.X, pointer.Y)) ||
                     (_showClear && _clearBar.Contains(pointer.X, pointer.Y));

        // Over any chrome, both hit tests use Nowhere, so no plot item or column hovers beneath a
        // control.
        var pointAt = chrome ? Nowhere : new Vector2(pointer.X, pointer.Y);
        SetHover(overlay.HitTest(pointAt));
        LocatePins(overlay);

        // Worked out before clicks are read; it is used only when a left click lands on bare plot
        // with nothing hovered.
        var hoveredColumn = overlay.ColumnHitTest(pointAt);
        // Click priority is delete, then clear, then back and next, then the plot, and only one
        // action is taken per frame.
        if (_showDelete && _delete.Clicked)
        {
            return GraphInteraction.Delete;
        }
        if (_showClear && _clear.Clicked)
        {
            ClearPins(overlay);
            return GraphInteraction.None;
        }
        // Back wins if both report a click; -1 and +1 are the run step passed to Navigate.
        var switchRun = _back.Clicked ? -1 : (_next.Clicked ? 1 : 0);
        if (switchRun != 0)
        {
            return GraphInteraction.Navigate(switchRun);
        }

        // Clicks on chrome were handled by the buttons above, so only a left click on bare plot
        // goes on.
        if (chrome || !pointer.Clicked(PointerButton.Left))
        {
            return GraphInteraction.None;
        }
        if (CurrentHover is not null)
        {
            // When HandleClick returns true the overlay has used the click and the pin is not
            // toggled.
            if (overlay.HandleClick(CurrentHover))
            {
                return GraphInteraction.None;
            }
            pins.Toggle(CurrentHover); // a pinned element keeps its tooltip open, not just while hovered
            _tipsStale = true;
        }
        else if (hoveredColumn.HasValue)
        {
            // A column is toggled only when no item is hovered, and every pin is cleared
            // afterwards.
            overlay.ToggleColumn(hoveredColumn.Value);
            ClearPins(overlay);
        }
        return GraphInteraction.None;
    }

    /// <summary>
    /// Marks the tooltips as stale whenever what is hovered changes — its key, its label or its
    /// anchor — so they are rebuilt at the new place and with the new text.
    /// </summary>
    private static void SetHover(HoverInfo hover)
    {
        // The comparisons work with null: going from nothing to an item or back counts as a
        // change, and two nulls count as unchanged.
        if (hover?.Key != CurrentHover?.Key || hover?.Label != CurrentHover?.Label ||
            hover?.Anchor != CurrentHover?.Anchor)
        {
            _tipsStale = true;
        }
        CurrentHover = hover;
    }

    /// <summary>
    /// Resolves the overlay's pins to current marks for its revision, marking the tooltips as stale
    /// when the overlay or the located pins change.
    /// </summary>
    private static void LocatePins(BaseChartOverlay overlay)
    {
        if (!ReferenceEquals(overlay, _pinsFor))
        {
            _pinsFor = overlay;
            _tipsStale = true;
        }
        // Locate reports true when the located marks changed for this revision, which also makes
        // the tooltips stale.
        if (overlay.Pins.Locate(overlay.Revision, overlay.Locate))
        {
            _tipsStale = true;
        }
    }

    /// <summary>Forgets the hover and the placement, and tells the overlay it was left.</summary>
    public static void Leave(BaseChartOverlay overlay)
    {
        // Clearing _placedFor makes the next Update lay out again even for the same overlay, while
        // _placed stays true so Render can still draw.
        CurrentHover = null;
        _placedFor = null;
        _pinsFor = null;
        _tipsStale = true;
        overlay?.OnLeft();
    }

    /// <summary>Empties the overlay's pins, shows its hidden columns again, and leaves it.</summary>
    public static void Clear(BaseChartOverlay overlay)
    {
        // Both the pin ledger and the overlay's own pin state are emptied. Each step is skipped
        // for a null overlay, but Leave still resets the shared state.
        overlay?.Pins.Clear();
        overlay?.ClearPins();
        overlay?.ClearHiddenColumns();
        Leave(overlay);
    }

    /// <summary>Empties the overlay's pins as <c>Clear</c> does, but keeps its hidden columns and
    /// does not leave it.</summary>
    public static void ClearPins(BaseChartOverlay overlay)
    {
        // The tooltips are marked stale even for a null overlay, so the next Render rebuilds them.
        _tipsStale = true;
        overlay?.Pins.Clear();
        overlay?.ClearPins();
    }

    /// <summary>Draws the controls, the pinned tooltips and the current hover over the plot body, in
    /// the canvas coordinates the chart itself uses.</summary>
    public static void Render(BaseChartOverlay overlay)
    {
        // Nothing is drawn until Place has run at least once.
        if (overlay is null || !_placed)
        {
            return;
        }
        var pins = overlay.Pins.Items;
        // Only pins located to a mark (Mark >= 0) are highlighted; unlocated pins stay in the
        // ledger without being drawn.
        for (var i = 0; i < pins.Count; i++)
        {
            if (pins[i].Mark >= 0)
            {
                overlay.DrawHighlight(pins[i]);
            }
        }
        if (CurrentHover is not null)
        {
            overlay.DrawHighlight(CurrentHover);
        }

        // Highlights go first so the controls, bars, hint and tooltips all draw over them.
        overlay.DrawControls();
        GameCanvas.Draw(_nav.Sketch);
        if (_showDelete)
        {
            GameCanvas.Draw(_deleteBar.Sketch);
        }
        if (_showClear)
        {
            GameCanvas.Draw(_clearBar.Sketch);
        }
        GameCanvas.Draw(_hint.Sketch);

        if (_tipsStale)
        {
            BuildTooltips(pins);
        }
        // Tooltips are drawn at full opacity whatever the current fade, and the fade is then
        // restored for later drawing.
        var fade = GameCanvas.Fade;
        GameCanvas.Fade = 1f;
        GameCanvas.Draw(_tips);
        GameCanvas.Fade = fade;
        if (!_mouseTaken)
        {
            ChartCursor.Request(overlay.Cursor, SctChartStyle.Current);
        }
    }

    private static void BuildTooltips(IReadOnlyList<HoverInfo> pins)
    {
        // Stale is cleared first. When there is nothing to show, the sketch is left empty, so the
        // Draw in Render paints nothing.
        _tipsStale = false;
        _tips ??= new Sketch(GameCanvas.FontMetrics());
        _tips.Clear();
        var style = SctChartStyle.Current;

        // Located pins with a label first, then the live hover unless it is already pinned.
        var items = new List<(HoverInfo hover, bool pinned)>();
        foreach (var pin in pins)
        {
            if (pin.Mark >= 0 && pin.Label.Length > 0)
            {
                items.Add((pin, true));
            }
        }
        // The live hover is skipped when a pin has the same non-null key, so hovering an item that
        // is already pinned shows only its pinned card.
        if (CurrentHover is HoverInfo current && current.Label is { Length: > 0 } &&
            !items.Exists(entry => entry.hover.Key is not null && entry.hover.Key == current.Key))
        {
            items.Add((current, false));
        }
        if (items.Count == 0)
        {
            return;
        }
        var sizes = new Area[items.Count];
        for (var i = 0; i < sizes.Length; i++)
        {
            (var width, var height) = Paint.TooltipSize(_tips, items[i].hover.Label, style);
            // Each card is sized for its label and then placed from its anchor within Screen.
            sizes[i] = TooltipLayout.At(items[i].hover.Anchor.X, items[i].hover.Anchor.Y, width, height, Screen, 8f);
        }
        // Spread the cards so they do not cover one another.
        TooltipLayout.Separate(sizes, Screen, 2f);
        // Cards are painted only after separation, and pinned cards are painted in their pinned
        // style.
        for (var i = 0; i < sizes.Length; i++)
        {
            Paint.TooltipBox(_tips, items[i].hover.Label, sizes[i], style, items[i].pinned);
        }
    }
}
