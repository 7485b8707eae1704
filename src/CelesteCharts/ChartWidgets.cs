/*
 * Keeps a row of clickable items and turns each frame's pointer readings into hover, press, click,
 * switch and slider events that small handle classes read back by item index. Items are added
 * first; Place or PlaceIn then lays them out and freezes the list, so the indices the handles hold
 * never shift. Each frame Update clears the previous frame's events, hit-tests the pointer against
 * the laid-out areas and records at most one click, one switch change and one slider change or
 * release. Any visible change sets a dirty flag that the Sketch getter repaints on, while label
 * edits mark the layout stale for the next Update or Sketch read to redo.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.CelesteCharts;

/// <summary>
/// A row of buttons, toggles, switches, sliders and captions. Nothing here draws to a surface;
/// <c>Paint.ButtonBar</c> draws the bar into its own sketch.
///
/// The items keep the order they were added. A switch is a run of adjacent items, and exactly one
/// of them is on.
/// </summary>
internal sealed class ButtonBar
{
    private const float Gap = 6f;
    /// <summary>
    /// A metrics object whose width function always returns zero, so both sketches exist before
    /// Place supplies the real metrics.
    /// </summary>
    private static readonly TextMetrics NoMetrics = new(_ => 0f, 0f);

    private readonly List<Item> _items = new();
    private Sketch _sketch = new(NoMetrics);
    private Sketch _tooltip = new(NoMetrics);
    private ChartStyle _style = ChartStyle.Default;
    private float _x;
    private float _y;
    private float _alignX;
    private float _alignY;
    private Area _keepIn;
    private float _space;
    /// <summary>
    /// Counter handing each new switch its group number; items outside any switch keep -1 in
    /// Item.Switch.
    /// </summary>
    private int _switches;
    private UpdateWatch _watch;
    private bool _placed;
    /// <summary>
    /// In _hovered, _pressed, _clicked, _changedSwitch, _changedSlider and _releasedSlider, -1
    /// means no item.
    /// </summary>
    private int _hovered = -1;
    private int _pressed = -1;
    /// <summary>
    /// True when the pressed item is also under the pointer, which is what IsPressed reports.
    /// </summary>
    private bool _held;
    private int _clicked = -1;
    private int _changedSwitch = -1;
    /// <summary>
    /// -2 matches no value the Tooltip getter computes (an index or -1), so after construction or
    /// Layout the next Tooltip read always rebuilds.
    /// </summary>
    private int _tooltipFor = -2;
    private int _changedSlider = -1;
    private int _releasedSlider = -1;
    /// <summary>
    /// _layoutStale waits on a label edit and is cleared by Layout; _dirty asks only for a repaint
    /// and is cleared by the Sketch getter.
    /// </summary>
    private bool _layoutStale;
    private bool _dirty;

    public ButtonBar(int captureId)
    {
        // Capture id 0 is reserved to mean the pointer is free, so a bar may not claim it.
        if (captureId == 0) throw new ArgumentOutOfRangeException(nameof(captureId),
            "0 means nothing has captured the pointer");
        CaptureId = captureId;
    }

    public int CaptureId { get; }
    public int Count => _items.Count;
    public Area Bounds { get; private set; }

    /// <summary>Whether any item is hovered.</summary>
    public bool Hovering => _hovered >= 0;

    /// <summary>Whether the sketch has to be redrawn.</summary>
    public bool Stale => _dirty;

    public BarButton Action(string label, string? tooltip = null) =>
        new(this, Add(label, tooltip, toggle: false, inSwitch: -1));

    public BarToggle Toggle(string label, string? tooltip = null) =>
        new(this, Add(label, tooltip, toggle: true, inSwitch: -1));

    /// <summary>One or more, in the order they are drawn, the first of them on. Reading the choice back is
    /// asking which of them is on, and moving it is asking one on, so there is no index to get wrong.</summary>
    public BarSwitch Switch(IReadOnlyList<string> labels, IReadOnlyList<string>? tooltips = null)
    {
        if (labels.Count == 0) throw new ArgumentException("a switch needs a choice", nameof(labels));
        if (tooltips != null && tooltips.Count != labels.Count)
            throw new ArgumentException("one tooltip per label", nameof(tooltips));
        // The switch occupies items first through first + count - 1, contiguous because Add only
        // appends.
        int first = _items.Count;
        int group = _switches++;
        for (int i = 0; i < labels.Count; i++) Add(labels[i], tooltips?[i], toggle: false, inSwitch: group);
        // A new switch always starts with its first option on, which keeps the exactly-one-on rule
        // from the first frame.
        _items[first].On = true;
        return new BarSwitch(this, first, labels.Count);
    }

    /// <summary>A value between two bounds, moved by dragging rather than by clicking. Its width is
    /// declared rather than measured, because it has no label to measure: what it is for is the
    /// tooltip.</summary>
    public BarSlider Slider(int min, int max, float width, string? tooltip = null)
    {
        // An inverted range collapses to the single value min; the value starts at min either way.
        if (max < min) max = min;
        // Written as !(width > 0) so NaN is refused together with zero and negative widths.
        if (!(width > 0)) throw new ArgumentException("a slider needs a width", nameof(width));
        int index = Add("", tooltip, toggle: false, inSwitch: -1);
        var item = _items[index];
        item.Slider = true;
        item.Min = min;
        item.Max = max;
        item.Value = min;
        item.Track = width;
        return new BarSlider(this, index);
    }

    /// <summary>A line of text set apart from the buttons, saying what they change. It cannot be
    /// clicked or hovered.</summary>
    public BarCaption Caption(string text)
    {
        int index = Add(text, null, toggle: false, inSwitch: -1);
        _items[index].Caption = true;
        return new BarCaption(this, index);
    }

    /// <summary>Extra room before the next item.</summary>
    public void Space(float pixels) => _space += pixels;

    private int Add(string label, string? tooltip, bool toggle, int inSwitch)
    {
        // Once placed the list is frozen, so the handles' indices and the laid-out areas stay in
        // step.
        if (_placed) throw new InvalidOperationException("add every item before the bar is placed");
        _items.Add(new Item {
            Label = label, Tooltip = tooltip, Toggle = toggle, Switch = inSwitch, Space = _space });
        // Room from Space applies to the next item only and is consumed here.
        _space = 0;
        return _items.Count - 1;
    }

    /// <summary>Where the bar hangs: the point <c>x</c>, <c>y</c> and the fraction of the bar's own
    /// size that sits on it, so a bar anchored by its left edge and one anchored by its right edge are
    /// the same call with different <c>align</c>. Free to call again.</summary>
    public void Place(TextMetrics metrics, ChartStyle style,
        float x, float y, float alignX, float alignY, Area keepIn)
    {
        // Only a different metrics object replaces the two sketches; calling again with the same
        // one keeps them.
        if (!ReferenceEquals(metrics, _sketch.Metrics))
        {
            _sketch = new Sketch(metrics);
            _tooltip = new Sketch(metrics);
        }
        _style = style;
        (_x, _y, _alignX, _alignY, _keepIn, _placed) = (x, y, alignX, alignY, keepIn, true);
        // Layout marks the bar dirty, so the next Sketch read repaints at the new position.
        Layout();
    }

    /// <summary>
    /// <see cref="Place"/> with the position and the alignment derived from a panel, the corner the
    /// bar is anchored to, and insets from that corner.
    /// </summary>
    public void PlaceIn(TextMetrics metrics, ChartStyle style, Area within, WidgetAnchor anchor,
        float insetX = 0, float insetY = 0)
    {
        bool right = anchor is WidgetAnchor.TopRight or WidgetAnchor.BottomRight;
        bool bottom = anchor is WidgetAnchor.BottomLeft or WidgetAnchor.BottomRight;
        // With within at X 0, width 400 and TopRight inset 10, x is 390 and alignX is 1, so the
        // bar's right edge sits at 390; the panel also becomes the area tooltips are kept inside.
        Place(metrics, style, right ? within.Right - insetX : within.X + insetX,
            bottom ? within.Bottom - insetY : within.Y + insetY,
            right ? 1 : 0, bottom ? 1 : 0, within);
    }

    private void Layout()
    {
        var m = _sketch.Metrics;
        float scale = _style.Label.Scale;
        float gap = _style.LabelGap;
        // One row height for every item: the text height plus 6, rounded up to a whole pixel.
        float height = MathF.Ceiling(m.HeightAt(scale) + Gap);

        float width = 0;
        for (int i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            // The space before an item is any extra room plus 0 inside a switch, 2 after a caption
            // and 6 otherwise; the first item starts at 0.
            if (i > 0) width += item.Space + (JoinsPrevious(i) ? 0 : _items[i - 1].Caption ? 2 : Gap);
            // A label measuring 30.4 with a LabelGap of 4 becomes ceil(38.4) = 39 pixels wide;
            // captions get no padding and sliders use their declared track width.
            float w = item.Slider ? item.Track : MathF.Ceiling(m.WidthAt(item.Label, scale) + (item.Caption ? 0 : 2 * gap));
            item.Area = new Area(width, 0, w, height);
            width += w;
        }
        // Areas are built from 0 and then shifted: a 120-wide bar with x 300 and alignX 1 gets
        // left 180, ending exactly at 300.
        float left = MathF.Round(_x - _alignX * width);
        float top = MathF.Round(_y - _alignY * height);
        for (int i = 0; i < _items.Count; i++) _items[i].Area = _items[i].Area.Offset(left, top);
        // An empty bar has default bounds rather than a zero-width area at the anchor.
        Bounds = _items.Count == 0 ? default : new Area(left, top, width, height);
        _layoutStale = false;
        _dirty = true;
        // Item areas moved, so the cached tooltip position is no longer valid.
        _tooltipFor = -2;
    }

    public void Update(Pointer pointer)
    {
        if (!_placed) return;
        // Label edits made between Place and Update land here, once, before any hit test runs.
        if (_layoutStale) Layout();

        // Every event lasts for exactly one Update; the handles read them between updates.
        _clicked = -1;
        _releasedSlider = _changedSlider = _changedSwitch = -1;
        // A press on an item disabled while held is dropped rather than left to fire on release.
        if (_pressed >= 0 && !_items[_pressed].Enabled) EndPress();
        // A skipped update may have hidden a release, so any press is ended.
        if (_watch.Missed(pointer)) EndPress();

        // Captions and disabled items are never hit; if areas overlapped, the later item would win
        // because the loop does not stop early.
        int hit = -1;
        for (int i = 0; i < _items.Count; i++)
            if (_items[i].Enabled && !_items[i].Caption && _items[i].Area.Contains(pointer.X, pointer.Y)) hit = i;

        if (pointer.Pressed(PointerButton.Left))
        {
            // A press only counts if the pointer agrees to be captured under this bar's id;
            // otherwise nothing is pressed.
            _pressed = hit >= 0 && pointer.Capture(CaptureId) ? hit : -1;
            if (_pressed >= 0 && _items[_pressed].Slider)
            {
                // A press on a slider jumps the value straight to the pointer instead of waiting
                // for movement.
                Drag(_pressed, pointer.X);
                _dirty = true;
            }
        }
        else if (_pressed >= 0 && _items[_pressed].Slider)
        {
            // Every frame the button is held is this frame's mouse position, on or off the track, so
            // a drag that ran off either end stops there rather than going on.
            Drag(_pressed, pointer.X);
            if (pointer.Released(PointerButton.Left))
            {
                _releasedSlider = _pressed;
                EndPress();
            }
        }
        else if (_pressed >= 0 && pointer.Released(PointerButton.Left))
        {
            // A click needs the release over the same item that was pressed; releasing elsewhere
            // cancels it silently.
            if (hit == _pressed) Click(_pressed);
            _pressed = -1;
        }

        // While a button is held only it can be hovered, and only with the pointer on it; otherwise
        // the hover needs a pointer nothing else has captured.
        bool held = _pressed >= 0 && hit == _pressed;
        // Pressing A and sliding onto B gives no hover at all: B is not the pressed item and A is
        // not under the pointer.
        int hovered = _pressed >= 0 ? held ? hit : -1 : pointer.FreeFor(CaptureId) ? hit : -1;
        // The dirty flag is only raised when the hover or held state actually changed.
        if (hovered == _hovered && held == _held) return;
        (_hovered, _held) = (hovered, held);
        _dirty = true;
    }

    /// <summary>Drops the hover, any press and this frame's events.</summary>
    public void Rest()
    {
        _clicked = _changedSwitch = _changedSlider = _releasedSlider = -1;
        EndPress();
        // Repaint only if something was visibly hovered or held.
        if (_hovered < 0 && !_held) return;
        (_hovered, _held) = (-1, false);
        _dirty = true;
    }

    private void EndPress()
    {
        // IsDragging reads _pressed, so ending a slider's press changes how it reports and the bar
        // is marked for repaint.
        if (_pressed >= 0 && _items[_pressed].Slider) _dirty = true;
        _pressed = -1;
    }

    /// <summary>The width of a slider's knob.</summary>
    public const float KnobWidth = 8;

    /// <summary>The value an x reading puts on a track, as one exact rule: the knob's centre reaches each end
    /// of the value's range at the track's ends, the value rises linearly between, and any reading
    /// past them is the end rather than an error.</summary>
    public static int SliderStep(float x, Area track, float knobWidth, int min, int max)
    {
        // Track X 0, width 108, knob 8: travel is 100, so x 54 gives (54 - 0 - 4) / 100 = 0.5,
        // which for range 0..10 is 5; x 4 or less gives 0 and x 104 or more gives 10.
        float travel = track.Width - knobWidth;
        if (!(travel > 0) || max <= min) return min;
        float fraction = Math.Clamp((x - track.X - knobWidth / 2) / travel, 0f, 1f);
        if (fraction >= 1) return max;
        // The range is widened to long so int.MinValue..int.MaxValue does not overflow before
        // rounding.
        long value = min + (long)MathF.Round(fraction * ((long)max - min), MidpointRounding.AwayFromZero);
        return (int)Math.Clamp(value, min, max);
    }

    private void Drag(int index, float x)
    {
        var item = _items[index];
        int value = SliderStep(x, item.Area, KnobWidth, item.Min, item.Max);
        // Unchanged values raise no event, so holding still on a slider reports Changed only once.
        if (value == item.Value) return;
        item.Value = value;
        _changedSlider = index;
        _dirty = true;
    }

    /// <summary>The width one knob occupies, exposed because a picture of the track has to mark the same range
    /// the movement uses rather than guessing a different one.</summary>
    public float SliderKnobWidth => KnobWidth;

    private void Click(int index)
    {
        var item = _items[index];
        _clicked = index;
        // A toggle flips on every click; a switch option changes only when it was off, so clicking
        // the option already on reports Clicked but no switch change.
        if (item.Toggle) item.On = !item.On;
        else if (item.Switch >= 0 && !item.On)
        {
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Switch == item.Switch) _items[i].On = i == index;
            _changedSwitch = item.Switch;
        }
        _dirty = true;
    }

    /// <summary>The bar's own sketch, redrawn when read if anything it shows has changed.</summary>
    public Sketch Sketch
    {
        get
        {
            // A stale layout is redone first so the repaint uses current areas.
            if (_placed && _layoutStale) Layout();
            if (_dirty)
            {
                _dirty = false;
                _sketch.Clear();
                Paint.ButtonBar(_sketch, this, _style);
            }
            return _sketch;
        }
    }

    /// <summary>The hovered item's tooltip, kept apart from the bar's own sketch; empty when nothing
    /// with a tooltip is hovered.</summary>
    public Sketch Tooltip
    {
        get
        {
            // The tooltip is rebuilt only when the item it belongs to changes, or after Layout
            // reset the cache to -2.
            int current = _hovered >= 0 && !string.IsNullOrEmpty(_items[_hovered].Tooltip) ? _hovered : -1;
            if (current == _tooltipFor) return _tooltip;
            _tooltipFor = current;
            _tooltip.Clear();
            if (current < 0) return _tooltip;
            string text = _items[current].Tooltip!;
            var (w, h) = Paint.TooltipSize(_tooltip, text, _style);
            Paint.TooltipBox(_tooltip, text,
                TooltipLayout.Beside(_items[current].Area, w, h, _keepIn, 8), _style, pinned: false);
            return _tooltip;
        }
    }

    public bool Contains(float x, float y)
    {
        // Unlike the hit test in Update, this counts captions and disabled items too.
        for (int i = 0; i < _items.Count; i++)
            if (_items[i].Area.Contains(x, y)) return true;
        return false;
    }

    public Area AreaOf(int index) => _items[index].Area;
    /// <summary>The label the item draws.</summary>
    public string LabelOf(int index) => _items[index].Label;
    public bool IsEnabled(int index) => _items[index].Enabled;
    public bool IsCaption(int index) => _items[index].Caption;
    public bool IsOn(int index) => _items[index].On;

    public bool IsSlider(int index) => _items[index].Slider;

    /// <summary>Where the knob is held, as a fraction of the track: the convention a slider is drawn by,
    /// so the drawing and the value cannot disagree.</summary>
    public float SliderFraction(int index)
    {
        var item = _items[index];
        // Range -5..5 with value 0 gives 5 / 10 = 0.5; a collapsed range is always drawn at 0.
        return item.Max <= item.Min ? 0 : ((long)item.Value - item.Min) / (float)((long)item.Max - item.Min);
    }

    /// <summary>True while the mouse is held on this track, not merely over it.</summary>
    public bool IsDragging(int index) => index == _pressed && _items[index].Slider;

    public Rgba? ColourOf(int index) => _items[index].Colour;

    public bool IsHovered(int index) => index == _hovered;
    /// <summary>
    /// Pressed only while the pointer is still over the held item.
    /// </summary>
    public bool IsPressed(int index) => _held && index == _pressed;
    /// <summary>
    /// True for every switch option but the first, which is how Layout knows to put no gap between
    /// them.
    /// </summary>
    public bool JoinsPrevious(int index) =>
        index > 0 && _items[index].Switch >= 0 && _items[index].Switch == _items[index - 1].Switch;

    // Exposed to the widgets in this file; the owner asks the widget instead, so the index never leaves it.
    internal bool WasClicked(int index) => index == _clicked;
    internal bool SliderChanged(int index) => index == _changedSlider;
    internal bool SliderReleased(int index) => index == _releasedSlider;
    internal int SliderMin(int index) => _items[index].Min;
    internal int SliderMax(int index) => _items[index].Max;
    internal int SliderValue(int index) => _items[index].Value;

    internal void SetSliderValue(int index, int value)
    {
        var item = _items[index];
        // Values are clamped to the range; setting one raises no Changed event, which only
        // dragging does.
        value = Math.Clamp(value, item.Min, item.Max);
        if (item.Value == value) return;
        item.Value = value;
        _dirty = true;
    }

    /// <summary>Whether the switch starting at this item chose a different option this update.</summary>
    internal bool SwitchChanged(int first) =>
        _changedSwitch >= 0 && _changedSwitch == _items[first].Switch;

    /// <summary>A disabled item takes no click and no hover, so it never looks as though pressing it
    /// would do something.</summary>
    internal void SetEnabled(int first, int count, bool enabled)
    {
        // Covers a whole switch when count is its length, so its options are enabled or disabled
        // together.
        for (int i = first; i < first + count; i++)
            if (_items[i].Enabled != enabled) { _items[i].Enabled = enabled; _dirty = true; }
    }

    internal void SetColour(int index, Rgba? colour)
    {
        if (_items[index].Colour == colour) return;
        _items[index].Colour = colour;
        _dirty = true;
    }

    internal void SetOn(int index, bool on)
    {
        if (_items[index].On == on) return;
        _items[index].On = on;
        _dirty = true;
    }

    /// <summary>The switch starting at <paramref name="first"/>, as the index of the option that is on;
    /// zero if none is.</summary>
    internal int ChoiceOf(int first, int count)
    {
        // Zero when no option is on, which only happens if the on flags were cleared through
        // SetOn.
        for (int i = 0; i < count; i++) if (_items[first + i].On) return i;
        return 0;
    }

    internal void Choose(int first, int count, int choice)
    {
        // Out-of-range choices throw rather than clamp, so no option is ever turned off without
        // another turned on.
        if (choice < 0 || choice >= count) throw new ArgumentOutOfRangeException(nameof(choice));
        for (int i = 0; i < count; i++) SetOn(first + i, i == choice);
    }

    /// <summary>A label changed after the bar was placed; the layout is redone before the next hit
    /// test or drawing.</summary>
    internal void SetLabel(int index, string label)
    {
        if (_items[index].Label == label) return;
        _items[index].Label = label;
        // Only marks the layout stale; Update or the Sketch getter redoes it once, however many
        // labels change in between.
        _layoutStale = true;
    }

    /// <summary>
    /// Switch holds the group number or -1; Space is the extra room before the item; Track is a
    /// slider's declared width; Min, Max and Value are used only by sliders.
    /// </summary>
    private sealed class Item
    {
        public string Label = "";
        public string? Tooltip;
        public Area Area;
        public bool Enabled = true;
        public bool On;
        public bool Toggle;
        public Rgba? Colour;
        public int Switch = -1;
        public float Space;
        public float Track;
        public bool Caption;
        public bool Slider;
        public int Min, Max, Value;
    }
}

/// <summary>One button in a <see cref="ButtonBar"/>; reads what the owner asks, and asks for what it
/// wants changed.</summary>
internal sealed class BarButton
{
    private readonly ButtonBar _bar;
    private readonly int _index;

    /// <summary>
    /// Handles hold only the bar and an index; every read and write goes through the bar so its
    /// dirty and stale flags stay correct.
    /// </summary>
    internal BarButton(ButtonBar bar, int index) => (_bar, _index) = (bar, index);

    /// <summary>True for one update when this button was clicked.</summary>
    public bool Clicked => _bar.WasClicked(_index);

    public bool Enabled { get => _bar.IsEnabled(_index); set => _bar.SetEnabled(_index, 1, value); }

    /// <summary>What it says; staleness is handled where the next hit test runs.</summary>
    public string Label { get => _bar.LabelOf(_index); set => _bar.SetLabel(_index, value); }

    /// <summary>The colour it is drawn with, if any.</summary>
    public Rgba? Colour { get => _bar.ColourOf(_index); set => _bar.SetColour(_index, value); }
}

/// <summary>A caption in a <see cref="ButtonBar"/>.</summary>
internal sealed class BarCaption
{
    private readonly ButtonBar _bar;
    private readonly int _index;
    internal BarCaption(ButtonBar bar, int index) => (_bar, _index) = (bar, index);

    public string Text { get => _bar.LabelOf(_index); set => _bar.SetLabel(_index, value); }
}

internal sealed class BarToggle
{
    private readonly ButtonBar _bar;
    private readonly int _index;
    internal BarToggle(ButtonBar bar, int index) => (_bar, _index) = (bar, index);

    /// <summary>Also flipped by a click on its own button.</summary>
    public bool On { get => _bar.IsOn(_index); set => _bar.SetOn(_index, value); }
    public bool Clicked => _bar.WasClicked(_index);
    public bool Enabled { get => _bar.IsEnabled(_index); set => _bar.SetEnabled(_index, 1, value); }
    public string Label { get => _bar.LabelOf(_index); set => _bar.SetLabel(_index, value); }
    public Rgba? Colour { get => _bar.ColourOf(_index); set => _bar.SetColour(_index, value); }
}

internal sealed class BarSwitch
{
    private readonly ButtonBar _bar;
    private readonly int _first;
    /// <summary>
    /// Keeps the first index and the option count, enough to address every option of the switch.
    /// </summary>
    internal BarSwitch(ButtonBar bar, int first, int count) => (_bar, _first, Count) = (bar, first, count);

    public int Count { get; }

    /// <summary>Set it and every sibling follows.</summary>
    public int Choice { get => _bar.ChoiceOf(_first, Count); set => _bar.Choose(_first, Count, value); }
    public bool Changed => _bar.SwitchChanged(_first);
    public bool Enabled { get => _bar.IsEnabled(_first); set => _bar.SetEnabled(_first, Count, value); }
}

internal sealed class BarSlider
{
    private readonly ButtonBar _bar;
    private readonly int _index;
    internal BarSlider(ButtonBar bar, int index) => (_bar, _index) = (bar, index);

    public int Min => _bar.SliderMin(_index);
    public int Max => _bar.SliderMax(_index);

    /// <summary>Set it, clamped to the range, and the knob is drawn there next draw.</summary>
    public int Value { get => _bar.SliderValue(_index); set => _bar.SetSliderValue(_index, value); }

    /// <summary>Changed by the drag this update.</summary>
    public bool Changed => _bar.SliderChanged(_index);
    public bool Dragging => _bar.IsDragging(_index);
    public bool Released => _bar.SliderReleased(_index);
    public bool Enabled { get => _bar.IsEnabled(_index); set => _bar.SetEnabled(_index, 1, value); }
}
