/*
 * Draws a help card that is either a collapsed "?" button or an open panel with a title, lines, a
 * close action and an optional tick, anchored in a corner of a given area. PlaceIn must run first:
 * it measures text and controls, sizes and places the card, decides whether it fits and marks the
 * cached sketch stale. Update decides the shared run on its first call, drives whichever button
 * bar is shown, and stamps collapses and ticks with the pointer's update count. Open/collapsed and
 * the tick live in static fields, so every card follows one run; Sketch repaints only when
 * something it draws changed.
 */
namespace Celeste.Mod.CelesteCharts;

/// <summary>
/// Explains what a widget controls, and why.
///
/// Collapsed, it is a small "?" in the widget's corner -- up front so its help is always discoverable.
/// Open, it grows a panel holding a title, the hint lines, and a "don't show this again while this
/// settings track lasts" tick.
///
/// Where there is no room the panel is not opened at all, rather than drawn over what is around it.
///
/// "::this widget::" in a line is bold, so the tip reads the name of what it is pointing at off the screen.
/// </summary>
internal sealed class HintCard
{
    /// <summary>
    /// Space around everything in the panel.
    /// </summary>
    private const float Pad = 12f;

    /// <summary>
    /// ...and between the lines.
    /// </summary>
    private const float Between = 8f;

    // ---- state -------------------------------------------------------------

    private readonly string _title;
    /// <summary>
    /// Hint lines in drawing order; each widens the card to its measured width and adds one body
    /// line height.
    /// </summary>
    private readonly IReadOnlyList<string> _lines;

    /// <summary>
    /// The starting value of the "don't show this again while this settings track lasts" tick.
    /// </summary>
    private readonly bool _seed;
    /// <summary>
    /// Invoked only from an open card's tick click, with the new shared value.
    /// </summary>
    private readonly Action<bool>? _onNeverAgain;
    /// <summary>
    /// Holds the tick and close actions; updated only while the card is open, rested otherwise.
    /// </summary>
    private readonly ButtonBar _controls;
    /// <summary>
    /// Holds only the collapsed "?"; updated while the card is not open.
    /// </summary>
    private readonly ButtonBar _help;
    /// <summary>
    /// Null when no tick label was given, and every tick step below is then skipped.
    /// </summary>
    private readonly BarToggle? _tick;
    private readonly BarButton _close;
    private readonly BarButton _question;

    // ---- resolved each frame ------------------------------------------------

    private Sketch _sketch = new(new TextMetrics(_ => 0f, 0f));
    private ChartStyle _style = ChartStyle.Default;
    /// <summary>
    /// Set by PlaceIn so the next Sketch read repaints even when openness, peeking and the bar are
    /// unchanged.
    /// </summary>
    private bool _stale = true;
    private TextStyle _titleStyle;
    private TextStyle _bodyStyle;
    /// <summary>
    /// Card rectangle from the last PlaceIn, with its corner rounded to whole units.
    /// </summary>
    private Area _card;
    /// <summary>
    /// False until PlaceIn has run; Bounds, Contains, Hovering and Update all report nothing before
    /// then.
    /// </summary>
    private bool _placed;

    /// <summary>
    /// Whether the card was open when the sketch was last built; a change rebuilds it.
    /// </summary>
    private bool _drawnOpen;

    /// <summary>
    /// Whether it was peeking when the sketch was last built: the same as <see cref="_drawnOpen"/>.
    /// </summary>
    private bool _drawnPeek;
    /// <summary>
    /// Whether the whole card lies inside the area of the last PlaceIn; without it the card never
    /// counts as open and the "?" is disabled.
    /// </summary>
    private bool _fits;

    // ---- run state ----------------------------------------------------------

    /// <summary>
    /// Open / collapsed, shared by every card until <see cref="ForgetRun"/>. Decided on the first
    /// update: <see cref="StartsOpen"/> where set, else collapsed when the tick is already on.
    /// </summary>
    private static Run _run = Run.Undecided;

    /// <summary>
    /// The tick's value, shared across panels: ticking it in one panel ticks it in every
    /// panel's next frame.
    /// </summary>
    private static bool _never;

    /// <summary>
    /// True on the update the card collapsed, so its area still counts as its own for that update
    /// and the closing press does not fall through to what lies under it.
    /// </summary>
    private bool _closedNow;

    /// <summary>
    /// Peeking: the pointer is on the "?" of a panel that is collapsed and may open --
    /// the panel is drawn, the bars keep painting the "?", no state changes and no click is taken.
    /// </summary>
    private bool _peeking;

    /// <summary>
    /// Forgets the shared run and tick, so the next update decides them afresh.
    /// </summary>
    public static void ForgetRun()
    {
        // Undecided makes the next Update of any card reread its seed and StartsOpen.
        _run = Run.Undecided;
        _never = false;
        // -1 matches no update count, because Pointer.Updates starts at 1, so no card sees a stale
        // collapse or tick.
        _changedAt = _tickedAt = -1;
    }

    /// <param name="lines">Drawn one to a line, in order; "::x::" is read as a bold "x".</param>
    /// <param name="tickLabel">
    /// "Don't show this again", or null to leave that tick out.
    /// </param>
    /// <param name="onNeverAgain">Called when that tick changes.</param>
    public HintCard(
        string title,
        IReadOnlyList<string> lines,
        string? tickLabel,
        string closeLabel,
        bool neverAgain,
        Action<bool>? onNeverAgain,
        int captureId
    )
    {
        _title = title;
        _lines = lines;
        _seed = neverAgain;
        _onNeverAgain = onNeverAgain;
        // The same id is handed to both bars and used to capture the pointer for presses on the
        // open card.
        CaptureId = captureId;

        // The card's controls and the collapsed "?" are separate bars, each updated only while it is shown.
        _controls = new ButtonBar(captureId);
        _help = new ButtonBar(captureId);
        // Without a label there is no tick, so the close action is the only way to collapse an
        // open card.
        _tick = tickLabel is null ? null : _controls.Toggle(tickLabel);
        _close = _controls.Action(closeLabel);

        // The collapsed "?".
        _question = _help.Action("?");
    }

    /// <inheritdoc cref="HintCard(string, IReadOnlyList{string}, string?, string, bool, Action{bool}?, int)"/>
    public HintCard(string title, IReadOnlyList<string> lines, string closeLabel, int captureId)
        : this(title, lines, null, closeLabel, false, null, captureId) { }

    public int CaptureId { get; }

    /// <summary>
    /// The title's style, in place of the chart's own.
    /// </summary>
    public TextStyle? TitleStyle { get; init; }

    /// <summary>
    /// A line's style, in place of the chart's own label style.
    /// </summary>
    public TextStyle? BodyStyle { get; init; }

    /// <summary>
    /// Whether a fresh run starts open; when unset it starts open unless the tick is on.
    /// </summary>
    public bool? StartsOpen { get; init; }

    /// <summary>
    /// Called with the new state whenever the card opens or collapses.
    /// </summary>
    public Action<bool>? OnOpenChanged { get; init; }

    /// <summary>
    /// Whether resting the pointer on the collapsed "?" shows the panel as a peek. The click
    /// still opens it.
    /// </summary>
    public bool OpensOnHover { get; init; }

    /// <summary>
    /// Whether the panel is shown as a peek this frame.
    /// </summary>
    public bool Peeking => _peeking;

    /// <summary>
    /// Open: the run is open and the card fits where it was placed.
    /// </summary>
    private bool Open => _run == Run.Open && _fits;

    /// <summary>
    /// Reads default before any PlaceIn; afterwards the whole card while open, else the "?" bar's
    /// bounds, even when the card does not fit.
    /// </summary>
    public Area Bounds => _placed ? (Open ? _card : _help.Bounds) : default;

    // While open, and on the update it collapsed, the card's area counts as well as the "?"'s.
    public bool Contains(float x, float y) =>
        _placed && (Open || _closedNow ? _card.Contains(x, y) || _help.Contains(x, y) : _help.Contains(x, y));

    /// <summary>
    /// Asks only the bar that Update drives in the current state.
    /// </summary>
    public bool Hovering => _placed && (Open ? _controls.Hovering : _help.Hovering);

    /// <summary>
    /// Sizes the card to its title, lines and controls in the given styles, and places it in the
    /// corner of <paramref name="within"/> named by <paramref name="anchor"/>; the collapsed "?" is
    /// placed the same way. The card opens only where it fits.
    /// </summary>
    public void PlaceIn(TextMetrics metrics, ChartStyle style, Area within, WidgetAnchor anchor, float insetX = 0f, float insetY = 0f)
    {
        // A new sketch is made only when the metrics object itself changes; the same metrics keep
        // the existing sketch and its cache.
        if (!ReferenceEquals(metrics, _sketch.Metrics))
            _sketch = new Sketch(metrics);
        _style = style;
        _titleStyle = TitleStyle ?? style.Title;
        _bodyStyle = BodyStyle ?? style.Label;

        // Placed once to measure the controls, then again in the card's corner.
        _controls.Place(metrics, style, 0f, 0f, 0f, 0f, within);

        // title is the title's width at its scale; controls holds the controls' measured bounds from
        // the first Place.
        var title = metrics.WidthAt(_title, _titleStyle.Scale);
        var controls = _controls.Bounds;
        var innerWidth = MathF.Max(title, controls.Width);
        for (var i = 0; i < _lines.Count; i++)
            innerWidth = MathF.Max(innerWidth, metrics.WidthAt(_lines[i], _bodyStyle.Scale));
        // the card grows to the controls when their frames are the longer of the two
        var width = MathF.Ceiling(innerWidth) + Pad * 2;
        // Each line adds one body line height, plus a single gap before the controls; no lines add
        // nothing. Three lines of height 10 give 38.
        var textHeight = _lines.Count == 0 ? 0f : _lines.Count * metrics.HeightAt(_bodyStyle.Scale) + Between;
        var innerHeight = Pad + metrics.HeightAt(_titleStyle.Scale) + Between + textHeight;
        // Padding, title, gap, lines block, controls and bottom padding, rounded up: with title
        // 14, the 38 above and controls 20 that is 12+14+8+38+20+12 = 104.
        var height = MathF.Ceiling(innerHeight + controls.Height + Pad);

        // Right anchors put the card's right edge the inset inside within.Right, left anchors
        // start it the inset after within.X; bottom and top work the same way.
        var right = anchor is WidgetAnchor.TopRight or WidgetAnchor.BottomRight;
        var bottom = anchor is WidgetAnchor.BottomLeft or WidgetAnchor.BottomRight;
        _card = new Area(
            MathF.Round(right ? within.Right - insetX - width : within.X + insetX),
            MathF.Round(bottom ? within.Bottom - insetY - height : within.Y + insetY),
            width,
            height
        );

        // A card that spills out of the area never opens: Open requires this, and Update disables
        // the "?".
        _fits = within.Holds(_card);
        _controls.Place(metrics, style, _card.Right - Pad, _card.Bottom - Pad, 1f, 1f, within);
        _help.PlaceIn(metrics, style, within, anchor, insetX, insetY);
        _placed = true;
        _stale = true;
    }

    public void Update(Pointer pointer)
    {
        // Without a layout nothing can be hit, so input is ignored until PlaceIn.
        if (!_placed)
            return;

        // The run is decided on its first update.
        if (_run == Run.Undecided)
        {
            _never = _seed;
            // ?? binds tighter than ?:, so an explicit StartsOpen wins and otherwise the run opens
            // exactly when the seed tick is off; whichever card updates first decides for all.
            _run = StartsOpen ?? !_never ? Run.Open : Run.Collapsed;
        }

        // The "?" only opens the card where it fits.
        _question.Enabled = _fits;

        // Copied from the shared value every frame, so a change made from another card shows here
        // too.
        if (_tick is not null)
            _tick.On = _never;

        UpdateControls(pointer);

        // Change stamps the collapsing update in _changedAt and this runs after the controls, so
        // it holds only for that update, letting Contains keep the card's area for the rest of it.
        _closedNow = _fits && _run == Run.Collapsed && pointer.Updates == _changedAt;
    }

    /// <summary>
    /// Updates whichever of <see cref="_controls"/> and <see cref="_help"/> is shown and rests the other.
    /// </summary>
    private void UpdateControls(Pointer pointer)
    {
        // Open needs both the shared run and this card's fit, so a card that does not fit always
        // takes the collapsed branch.
        if (Open)
        {
            // a press on the open card is the card's
            _peeking = false;
            _help.Rest();
            _controls.Update(pointer);
            // The capture lasts until every button is released, so widgets checking FreeFor leave
            // the press alone.
            if (pointer.Pressed() && _card.Contains(pointer.X, pointer.Y))
                pointer.Capture(CaptureId);

            // a tick is taken once per update, however many cards share it
            if (_tick is { Clicked: true } && pointer.Updates != _tickedAt)
            {
                _tickedAt = pointer.Updates;
                _never = _tick.On;
                _onNeverAgain?.Invoke(_never);

                // ticking it collapses the card
                if (_never)
                    Change(Run.Collapsed, pointer);
            }

            // Re-syncing after handling shows the shared value even when this card's click was
            // skipped as a repeat.
            if (_tick is not null)
                _tick.On = _never;
            if (_close.Clicked)
                Change(Run.Collapsed, pointer);
        }
        else
        {
            _controls.Rest();
            _help.Update(pointer);

            // _run is shared, so opening from this "?" opens the run for every card.
            if (_question.Clicked)
                Change(Run.Open, pointer);

            // Evaluated after the "?" bar update, so a click that opens the run ends peeking on
            // the same frame.
            _peeking = OpensOnHover && _fits && _run == Run.Collapsed && _help.Hovering;
        }
    }

    /// <summary>
    /// Sets the shared run, stamps the update for Update's _closedNow check, and reports true for
    /// open, false for collapsed.
    /// </summary>
    private void Change(Run to, Pointer pointer)
    {
        _run = to;
        _changedAt = pointer.Updates;
        OnOpenChanged?.Invoke(to == Run.Open);
    }

    // ---- what the panel is -------------------------------------------------

    private static long _changedAt = -1;
    /// <summary>
    /// Both stamps hold a Pointer.Updates value and are shared by every card; -1 until the first
    /// collapse or tick.
    /// </summary>
    private static long _tickedAt = -1;

    /// <summary>
    /// Undecided lasts only until the first Update after construction or ForgetRun.
    /// </summary>
    private enum Run
    {
        Undecided,
        Open,
        Collapsed,
    }

    public Sketch Sketch
    {
        get
        {
            // Openness and peeking are sampled once so the cache check and the painting agree.
            var open = Open;
            var peeking = _peeking;
            var surface = open ? _controls : _help;
            // Reused when nothing was placed since, the shown bar has no changes, and openness and
            // peeking match the last paint.
            if (!_stale && !surface.Stale && open == _drawnOpen && peeking == _drawnPeek)
                return _sketch;
            _stale = false;
            _drawnOpen = open;
            _drawnPeek = peeking;
            _sketch.Clear();

            // the card is drawn when open or peeking; the bar is added after, so it lies on top
            if (open || peeking)
            {
                Paint.HintCard(
                    _sketch,
                    _card,
                    _title,
                    _lines,
                    _titleStyle,
                    _bodyStyle,
                    Pad,
                    Between,
                    _style
                );
            }

            _sketch.Add(surface.Sketch, 0f, 0f);

            return _sketch;
        }
    }
}
