/*
 * Draws a bar chart that compares the columns of a practice run, using one of three layouts: time
 * loss as paired bars, reset rates as paired bars, or problem shares stacked in one column. The
 * three static factories fill the arrays that Build reads. Build lays out the bands, axis and
 * bars, and records each bar's area so hover, locate and highlight can find it later. The stacked
 * chart alone gets a threshold slider. Moving it calls the retune delegate, replaces the secondary
 * data and rebuilds the chart, and the settings are saved only once the drag ends.
 */
using Celeste.Mod.CelesteCharts;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;
using Celeste.Mod.SpeebrunConsistencyTracker.Entities;
using Celeste.Mod.SpeebrunConsistencyTracker.Utility;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

/// <summary>
/// Bars on a value axis, one column per label, inside the panel under the title, with a legend.
/// <para>
/// It is <i>grouped</i> - a point and its comparison as two side-by-side bars - for both times
/// and percentages, or <i>stacked</i> - one share on top of the other in the same column - with
/// a threshold slider under the chart.
/// </para>
/// </summary>
internal sealed class BarsChart : SketchChart
{
    /// <summary>A bar is this proportion of its column, the rest of the column its margin.</summary>
    private const float InnerFill = 0.95f;

    /// <summary>How much smaller a bar's value is drawn than its label.</summary>
    private const float ValueShrink = 0.7333333f;

    /// <summary>
    /// The layout chosen at construction; it selects the axis, the drawing path, the hint keys and
    /// the tooltip format.
    /// </summary>
    private readonly Shape _shape;
    private readonly IReadOnlyList<string> _labels;
    /// <summary>
    /// Only the grouped-time chart fills the tick arrays, while the percent layouts fill the double
    /// arrays instead, so each drawing path reads only its own pair.
    /// </summary>
    private readonly long[] _primaryTicks, _secondaryTicks;
    private readonly double[] _primary;
    /// <summary>
    /// The secondary values, text and label are not readonly because a slider change replaces them
    /// with what retune returns.
    /// </summary>
    private double[] _secondary;
    private readonly string[] _primaryText;
    private string[] _secondaryText;
    private readonly string _primaryLabel;
    private string _secondaryLabel;

    /// <summary>
    /// Screen areas of each column's bars, filled by Build and read for hit tests, locating and
    /// outlines. In the stacked layout the primary area spans the whole column.
    /// </summary>
    private Area[] _primaryBar = [];
    private Area[] _secondaryBar = [];

    /// <inheritdoc cref="ChartHelp"/>
    internal override ChartHelp Help => _shape switch
    {
        Shape.GroupedTime => new(
            "SCT_HINT_SUB_TIME_LOSS", "SCT_HINT_ABOUT_TIME_LOSS", "SCT_HINT_MOUSE_BARS"),
        Shape.GroupedPercent => new(
            "SCT_HINT_SUB_RESETS", "SCT_HINT_ABOUT_RESETS", "SCT_HINT_MOUSE_BARS"),
        _ => new("SCT_HINT_SUB_PROBLEM", "SCT_HINT_ABOUT_PROBLEM", "SCT_HINT_MOUSE_BARS")
    };

    private int Count => _labels.Count;

    /// <summary>Grouped + ticks.</summary>
    public static BarsChart Time(string title, List<string> labels, List<long> primary,
        List<long> secondary, string primaryLabel, string secondaryLabel) =>
        new(Shape.GroupedTime, title, labels, primaryLabel, secondaryLabel, primary.ToArray(),
            secondary.ToArray(), null, null, [.. primary.Select(t => "+" + new TimeTicks(t))],
            [.. secondary.Select(t => "+" + new TimeTicks(t))]);

    /// <summary>Grouped + percentages.</summary>
    public static BarsChart Percent(string title, List<string> labels, List<float> primary,
        List<float> secondary, string primaryLabel, string secondaryLabel) =>
        new(Shape.GroupedPercent, title, labels, primaryLabel, secondaryLabel, null, null,
            [.. primary.Select(v => (double)v)], [.. secondary.Select(v => (double)v)],
            [.. primary.Select(v => $"{v:0.#}%")], [.. secondary.Select(v => $"{v:0.#}%")]);

    /// <summary>
    /// Stacked percentages - the secondary share on top of the primary one, in the same column -
    /// with a slider under the chart for the threshold.
    /// <para>
    /// <paramref name="retune"/> gives the title, the secondary values and their label for a
    /// threshold in frames; a moved slider writes the threshold to the settings and saves them
    /// once the drag ends.
    /// </para>
    /// </summary>
    /// <param name="thresholdFrames">The slider's starting position.</param>
    public static BarsChart Stacked(List<string> labels, List<double> primary, string primaryLabel,
        int thresholdFrames, Func<int, Retuned> retune)
    {
        // Retune runs once here for the starting threshold, which supplies the initial title,
        // secondary values and secondary label.
        var first = retune(thresholdFrames);
        return new(Shape.StackedPercent, first.Title, labels, primaryLabel, first.SecondaryLabel,
            null, null, primary.ToArray(), [.. first.Secondary], [.. primary.Select(Share)],
            [.. first.Secondary.Select(Share)], thresholdFrames, retune);
    }

    private static string Share(double percent) => $"{percent:0.#}%";

    /// <summary>The chart's own controls - Stacked's slider; <see langword="null"/> elsewhere.</summary>
    private ButtonBar _foot;
    private BarSlider _threshold;
    private BarCaption _thresholdValue;
    private readonly Func<int, Retuned> _retune;
    private bool _unsaved;

    /// <summary>
    /// The slider's range in frames; one frame counts as FrameMs milliseconds when the threshold is
    /// shown or saved.
    /// </summary>
    internal const int MinThresholdFrames = 1;
    internal const int MaxThresholdFrames = 118;
    internal const int FrameMs = 17;

    private const float SliderWidth = 260;

    /// <summary>
    /// The slider's caption - the value only ever reads "Y frames / X.XXXs", so its largest text
    /// is measured once against the caption the foot is placed by.
    /// </summary>
    internal static string ThresholdText(int frames) =>
        $"{frames}f / {(frames * FrameMs / 1000.0).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}s";

    private BarsChart(Shape shape, string title, List<string> labels, string primaryLabel,
        string secondaryLabel, long[] primaryTicks, long[] secondaryTicks, double[] primary,
        double[] secondary, string[] primaryText, string[] secondaryText, int thresholdFrames = 0,
        Func<int, Retuned> retune = null) : base(title)
    {
        // A footer is created only when retune is given, which happens only for the Stacked
        // factory. The other shapes leave _foot null, and every control path checks for that.
        if (retune is not null)
        {
            _retune = retune;
            // Items are added from left to right: the label caption, a gap, the slider, another
            // gap, then the value caption that slider changes rewrite.
            _foot = new(CaptureIds.ThresholdFoot);
            _foot.Caption(Dialog.Clean("SCT_CHART_THRESHOLD"));
            _foot.Space(4);
            _threshold = _foot.Slider(MinThresholdFrames, MaxThresholdFrames, SliderWidth);
            _threshold.Value = thresholdFrames;
            _foot.Space(4);
            _thresholdValue = _foot.Caption(ThresholdText(_threshold.Value));
        }
        _shape = shape;
        _labels = labels;
        _primaryLabel = primaryLabel;
        _secondaryLabel = secondaryLabel;
        _primaryTicks = primaryTicks;
        _secondaryTicks = secondaryTicks;
        _primary = primary;
        _secondary = secondary;
        _primaryText = primaryText;
        _secondaryText = secondaryText;
    }

    private HideableBands _bands;
    private const string StackKey = "bar:", GroupKey = "group:";

    protected override void Build(ChartStyle style)
    {
        // The footer is placed twice. The first pass centres it using the widest caption, which is
        // 118 frames; the second pins its left edge and shows the real value.
        if (_foot is not null)
        {
            // The footer spans the slider's widest possible caption, so the extents do not
            // depend on what it says...
            _thresholdValue.Text = ThresholdText(MaxThresholdFrames);
            _foot.Place(Sketch.Metrics, style, Panel.X + Panel.Width / 2, Panel.Bottom - 6,
                .5f, 1, Panel);
            var left = _foot.Bounds.X;
            // ...and is then anchored by its LEFT edge, so the value does not jitter while
            // dragging.
            _thresholdValue.Text = ThresholdText(_threshold.Value);
            _foot.Place(Sketch.Metrics, style, left, Panel.Bottom - 6, 0, 1, Panel);
        }

        _primaryBar = new Area[Count];
        _secondaryBar = new Area[Count];

        // Hidden columns keep a narrow stub; the bands are sized to what the visible columns
        // and the stubs need, up to the plot's width.
        var hidden = HiddenFlags(Count);
        // For example, five columns with one hidden ask for 4 * 120 + 6 = 486 units, limited to
        // the plot's width.
        var shown = hidden.Count(h => !h);
        var want = Math.Min(Plot.Width, shown * 120f + (Count - shown) * 6f);
        _bands = new(Count, Plot.X, want, hidden, 6f, 0.85f, false, 96f);
        // Columns scroll when the bands' content is wider than the plot.
        PlaceColumns(Plot.X, Plot.Width, _bands.ContentLength, true);

        var colours = new[]
        {
            GameCanvas.ToRgba(ChartPalette.Current.PrimaryFill),
            GameCanvas.ToRgba(ChartPalette.Current.SecondaryFill)
        };
        var small = SctChartStyle.Small(style);

        if (_shape == Shape.GroupedTime)
        {
            long max = 0;
            for (var i = 0; i < Count; i++)
                if (!hidden[i]) max = Math.Max(max, Math.Max(_primaryTicks[i], _secondaryTicks[i]));
            // The axis top is the largest visible value plus a twelfth, rounded up to a multiple
            // of 170000 and never below 170000. For example, a max of 1,200,000 becomes 1,300,000,
            // which rounds to 1,360,000.
            const long frame = Durations.CelesteFrameTicks;
            var top = Math.Max(frame, (max + max / 12 + frame - 1) / frame * frame);
            var yt = new Scale<long>(Durations.Times, 0, top, Plot.Bottom, Plot.Y);
            Paint.YAxis(Sketch, Plot, yt.Ticks(13), style);
            // Bars are skipped when every visible value is zero or every column is hidden.
            if (max > 0) Grouped(yt, _primaryTicks, _secondaryTicks, 0, colours, small);
        }
        else
        {
            // Both percent layouts use a fixed 0 to 100 axis with 11 ticks.
            var yp = new Scale<double>(Numbers.Percent, 0, 100, Plot.Bottom, Plot.Y);
            Paint.YAxis(Sketch, Plot, yp.Ticks(11), style);
            if (_shape == Shape.GroupedPercent)
                Grouped(yp, _primary, _secondary, 0, colours, small);
            else
                Stacked(yp, colours, small);
        }
        DrawHiddenStubs(_bands);

        DrawAxisLines(false);
        Paint.BandLabels(Scrolled, _bands, _labels, Plot.Bottom, style,
            Columns.Scrolls ? LabelFit.Stagger : LabelFit.Shorten);

        var names = new[] { _primaryLabel, _secondaryLabel };
        // The legend's right edge lines up with the plot's right edge, below the band labels.
        Paint.Legend(Sketch,
            Plot.Right - Paint.LegendWidth(Sketch, names, style),
            Plot.Bottom + 55,
            names, colours, style);
    }

    /// <summary>
    /// Two bars per column, from <paramref name="zero"/> on one <see cref="Scale{T}"/>, each with
    /// its value above it.
    /// </summary>
    private void Grouped<T>(Scale<T> y, T[] primary, T[] secondary, T zero, Rgba[] colours,
        TextStyle small)
    {
        // Each bar runs from the zero baseline up to its value. Paint.Bar sets the area that hover
        // and outlines use, and an empty area stands for a bar with no height.
        var baseline = y.At(zero);
        Paint.GroupedBars(Scrolled, _bands, y, [primary, secondary], zero, colours, InnerFill);

        var primaryValues = new string[Count];
        var primaryExtras = new string[Count];
        var secondaryExtras = new string[Count];
        var values = new T[Count];
        for (var i = 0; i < Count; i++)
        {
            var band = Bands.Within(_bands, i, 2, InnerFill);
            _primaryBar[i] = Paint.Bar(band, 0, baseline, y.At(primary[i]));
            _secondaryBar[i] = Paint.Bar(band, 1, baseline, y.At(secondary[i]));

            var haveP = !_primaryBar[i].IsEmpty;
            var haveS = !_secondaryBar[i].IsEmpty;
            // Two equal, visible bars share one value over the column; otherwise each visible
            // bar carries its own.
            var twice = haveP && haveS && EqualityComparer<T>.Default.Equals(primary[i], secondary[i]);
            values[i] = primary[i];
            primaryValues[i] = twice ? _primaryText[i] : "";
            primaryExtras[i] = (haveP && !twice) ? _primaryText[i] : "";
            secondaryExtras[i] = (haveS && !twice) ? _secondaryText[i] : "";
        }
        const float textGap = 3f;
        // Empty strings act as gaps here, so the per-bar pass and the shared column pass never
        // draw the same value twice.
        Paint.GroupedBarValues(Scrolled, _bands, y, [primary, secondary], zero,
            [primaryExtras, secondaryExtras], small, InnerFill, textGap, ValueShrink);
        Paint.BarValues(Scrolled, _bands, y, values, zero, primaryValues, small, textGap,
            ValueShrink);
    }

    /// <summary>
    /// Stacked draws the primary share from the baseline, then the secondary share above it up to
    /// their sum.
    /// </summary>
    private void Stacked(Scale<double> y, Rgba[] colours, TextStyle small)
    {
        var combined = new double[Count];
        var share = new string[Count];

        var bottom = y.At(0);
        for (var i = 0; i < Count; i++)
        {
            combined[i] = _primary[i] + _secondary[i];
            Scrolled.Fill(Paint.Bar(_bands, i, bottom, y.At(_primary[i])), colours[0]);
            Scrolled.Fill(Paint.Bar(_bands, i, y.At(_primary[i]), y.At(combined[i])), colours[1]);
            // The hover area covers the whole column, so the whole stack highlights as one bar.
            _primaryBar[i] = Paint.Bar(_bands, i, bottom, y.At(combined[i]));
            // The total is printed only when the column is more than 15 units tall, so short
            // stacks stay unlabelled.
            share[i] = _primaryBar[i].Height > 15 ? $"{combined[i]:0.#}%" : "";
        }
        Paint.BarValues(Scrolled, _bands, y, combined, 0, share, small, 3f, 1f);
    }

    protected override void DrawOver() =>
        DrawStrips(_bands, Shift, Plot.X, Plot.Right, false);

    protected override bool UpdateOwnControls(Pointer pointer)
    {
        // Charts without a footer handle only the column input.
        if (_foot is null) return UpdateColumns(pointer);

        _foot.Update(pointer);
        if (_threshold.Changed)
        {
            var frames = _threshold.Value;
            // The threshold is stored in milliseconds, so 30 frames saves as 510.
            SpeebrunConsistencyTrackerModule.Settings.TimeLossThresholdMs = frames * FrameMs;
            var retuned = _retune(frames);
            title = retuned.Title;
            // Only the secondary data, title and label are replaced. Invalidate makes the next
            // frame rebuild the chart with them.
            _secondary = retuned.Secondary.ToArray();
            _secondaryText = [.. retuned.Secondary.Select(Share)];
            _secondaryLabel = retuned.SecondaryLabel;
            _thresholdValue.Text = ThresholdText(frames);
            _unsaved = true;
            Invalidate();
        }
        // Saving waits until the drag ends, so one save covers a whole drag instead of happening
        // on every change.
        if (_unsaved && !_threshold.Dragging)
        {
            _unsaved = false;
            SpeebrunConsistencyTrackerModule.Instance.SaveSettings();
        }

        // The non-short-circuit | makes UpdateColumns run every frame, even while the slider has
        // the pointer.
        return _threshold.Dragging | _foot.Contains(pointer.X, pointer.Y) | UpdateColumns(pointer);
    }

    /// <summary>
    /// Keeps the previous chart's slider and its unsaved state, over
    /// <see cref="BaseChartOverlay.TakeViewFrom"/>.
    /// </summary>
    internal override void TakeViewFrom(BaseChartOverlay previous)
    {
        base.TakeViewFrom(previous);
        // The previous chart's footer objects replace the freshly built ones, so the slider's
        // value, drag state and pending save carry over. This happens only when both charts have a
        // footer.
        if (_foot is not null && previous is BarsChart { _foot: not null } old)
            (_foot, _threshold, _thresholdValue, _unsaved) =
                (old._foot, old._threshold, old._thresholdValue, old._unsaved);
    }

    protected override void DrawOwnControls()
    {
        if (_foot is not null) GameCanvas.Draw(_foot.Sketch);
    }

    /// <inheritdoc cref="BaseChartOverlay.ColumnHitTest"/>
    public override int? ColumnHitTest(Vector2 mousePos)
    {
        EnsureBuilt();
        // Returns which column's strip is under the cursor, after the chart has been built.
        return StripAt(_bands, mousePos, Shift, Plot.X, Plot.Right, false);
    }

    /// <summary>
    /// The bar under the cursor, however scrolled: the areas are in drawing space, so the
    /// cursor is shifted into it before testing.
    /// </summary>
    public override HoverInfo HitTest(Vector2 mouseHudPos)
    {
        EnsureBuilt();
        if (!Plot.Contains(mouseHudPos.X, mouseHudPos.Y)) return null;

        // Bar areas are kept in scrolled drawing space, so the cursor is moved into that space by
        // adding Shift.
        var x = mouseHudPos.X + Shift;
        var i = _bands.IndexAt(x);
        if (i < 0 || _bands.IsHidden(i)) return null;

        var primary = _primaryBar[i].Contains(x, mouseHudPos.Y);
        // The primary bar is checked first, and the secondary bar only if the primary one misses.
        var secondary = !primary && _secondaryBar[i].Contains(x, mouseHudPos.Y);
        return (primary || secondary) ? InfoOf(i, primary) : null;
    }

    /// <summary>
    /// Located by key: "bar:i" for a stacked column, "group:i:p" or "group:i:s" for a grouped
    /// bar.
    /// </summary>
    public override HoverInfo Locate(string key)
    {
        if (key is null) return null;
        EnsureBuilt();
        var stacked = key.StartsWith(StackKey);
        if (!stacked && !key.StartsWith(GroupKey)) return null;

        var parts = key.Split(':');
        // For example, "group:2:s" splits into the index 2 and the secondary bar. A key that
        // cannot be parsed, is out of range or names a hidden column returns null.
        if (!int.TryParse(parts[1], out var i) || i < 0 || i >= Count || _bands.IsHidden(i))
            return null;
        // A stacked key always means the primary area, since that one spans the column.
        var primary = stacked || (parts.Length > 2 && parts[2] == "p");
        var bar = primary ? _primaryBar[i] : _secondaryBar[i];
        // A bar scrolled off the plot is not located.
        var mid = bar.X + bar.Width / 2 - Shift;
        return !bar.IsEmpty && mid >= Plot.X && mid <= Plot.Right ? InfoOf(i, primary) : null;
    }

    private HoverInfo InfoOf(int i, bool primary)
    {
        var bar = primary ? _primaryBar[i] : _secondaryBar[i];
        // The tooltip is anchored at the top centre of the bar in screen space.
        var mouse = new Vector2(bar.X + bar.Width / 2 - Shift, bar.Y);
        // The mark packs the column and the bar together: column 3's secondary bar is 7, which
        // DrawHighlight decodes as index 7 / 2 = 3, with an odd value meaning secondary.
        var mark = 2 * i + (primary ? 0 : 1);
        // When LastHover reports a prior result for this mark, that result is returned unchanged.
        if (LastHover(mark, mouse, out var prior)) return prior;

        // Stacked shows both parts of its column; grouped shows the hovered bar alone.
        string text;
        string tag;
        if (_shape == Shape.StackedPercent)
        {
            // Stacked - weigh both bars of the pair, regardless of which one is hovered.
            text = $"{DialogText.LabelValue(_secondaryLabel, _secondaryText[i])}\n{DialogText.LabelValue(_primaryLabel, _primaryText[i])}";
            tag = StackKey + i;
        }
        else
        {
            text = DialogText.LabelValue(primary ? _primaryLabel : _secondaryLabel, primary ? _primaryText[i] : _secondaryText[i]);
            // The tag uses the key format that Locate parses, so a kept hover can be found again
            // after a rebuild.
            tag = $"{GroupKey}{i}:{(primary ? "p" : "s")}";
        }

        return KeepHover(new(text, mouse, tag, mark));
    }

    public override void DrawHighlight(HoverInfo info)
    {
        var index = info.Mark / 2;
        // A negative mark or one past the last column draws nothing.
        if (info.Mark < 0 || index >= Count) return;
        DrawOutline(info.Mark % 2 == 0 ? _primaryBar[index] : _secondaryBar[index]);
    }

    /// <summary>
    /// What a threshold gives: the chart's title, the <paramref name="Secondary"/> values and
    /// their <paramref name="SecondaryLabel"/>.
    /// </summary>
    internal readonly record struct Retuned(string Title, List<double> Secondary, string SecondaryLabel);

    /// <summary>How the bars of a column are laid out and what they measure.</summary>
    private enum Shape { GroupedTime, GroupedPercent, StackedPercent }
}
