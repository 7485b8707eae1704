/*
 * Builds a frequency chart of attempt times. The constructor sorts the times once, takes their
 * median and splits them into equal-width bins with counts; the bins stay null when there are no
 * times. Build lays out one band per bin and draws the bars, count labels and alternating edge
 * labels, plus the median and target lines. It keeps the y scale and bands, which hover code
 * reuses. Re-reading the target on each LiveKey poll lets a changed target redraw the chart, and
 * HitTest and Locate both resolve a bin through InfoOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.CelesteCharts;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Time;
using Celeste.Mod.SpeebrunConsistencyTracker.Entities;
using Celeste.Mod.SpeebrunConsistencyTracker.Metrics;
using Celeste.Mod.SpeebrunConsistencyTracker.Utility;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

/// <summary>
/// Frequency of times across the full filtered range. Legend lines: median when switched on;
/// target when set. Bin hover reports the bin's range and how many runs fell there.
/// </summary>
internal sealed class HistogramChart : SketchChart
{
    /// <summary>
    /// Upper limit on the bin count passed to Bins.Frames.
    /// </summary>
    private const int MaxBins = 50;
    private const int MaxYTicks = 6;
    private readonly List<TimeTicks> _times;
    private readonly bool _isSegment;
    private readonly Func<TimeTicks?> _targetSetting;
    /// <summary>
    /// Refreshed only in the LiveKey getter, so DrawLines sees the value from the latest poll.
    /// </summary>
    private TimeTicks? _target;
    private readonly ButtonBar _foot = new(CaptureIds.HistogramFoot);
    private readonly BarSwitch _medianSwitch;
    /// <summary>
    /// Choice 0 is the first caption given at construction, the "on" label.
    /// </summary>
    private bool MedianOn => _medianSwitch.Choice == 0;

    /// <summary>
    /// Stays 0 with no times, but Build returns before any line is drawn in that case.
    /// </summary>
    private long _median;
    /// <summary>
    /// Null means there were no times; Build, HitTest, Locate and DrawHighlight check this first.
    /// </summary>
    private Bins<long> _bins;
    private BinCounts _counts;
    private Bands _bands;
    /// <summary>
    /// Set only in Build, so hover paths call EnsureBuilt before reading it through BarOf.
    /// </summary>
    private Scale<double> _y;
    // Hover key prefix; the bin's lower edge follows it
    private const string BinKey = "bucket:";

    public HistogramChart(string roomName, List<TimeTicks> times, bool isSegment = false,
        Func<TimeTicks?> target = null)
        : base(DialogText.Format("SCT_CHART_HISTOGRAM_TITLE_FMT", roomName))
    {
        _times = times;
        _isSegment = isSegment;
        _targetSetting = target;
        _foot.Caption(Dialog.Clean("SCT_CHART_MEDIAN_LINE")!);
        _foot.Space(4f);
        _medianSwitch = _foot.Switch([
            Dialog.Clean("SCT_CHART_ON")!, Dialog.Clean("SCT_CHART_OFF")!
        ]);
        // Shared option, so this choice applies to every histogram
        _medianSwitch.Choice = ChartOptions.HistogramMedian ? 0 : 1;
        // The percentile and BinsOf read elements directly, so an empty list must stop here.
        if (_times.Count == 0) return;
        // BinsOf treats the first and last elements as the fastest and slowest times, so the array
        // must be ascending.
        TimeTicks[] ordered = _times.OrderBy(t => t).ToArray();
        _median = MetricHelper.ComputePercentile(ordered, 50).Ticks;
        (_bins, _counts) = BinsOf(ordered);
    }

    protected override string? TitleNote
    {
        get
        {
            return _times.Count == 0 ? null : RunCount(_times.Count, _isSegment);
        }
    }

    internal static string RunCount(int count, bool segment)
    {
        return DialogText.Count(count,
            segment ? "SCT_CHART_ONE_COMPLETED_RUN" : "SCT_CHART_ONE_RUN",
            segment ? "SCT_CHART_COMPLETED_RUNS_FMT" : "SCT_CHART_RUNS_FMT");
    }

    internal override ChartHelp Help => new("SCT_HINT_SUB_HISTOGRAM", "SCT_HINT_ABOUT_HISTOGRAM", "SCT_HINT_MOUSE_HISTOGRAM");

    // Watch the setting's value too so a changed target redraws the line
    protected override int LiveKey
    {
        get
        {
            _target = _targetSetting?.Invoke();
            // No target gives -1; otherwise the key changes whenever the target's ticks change.
            return _target.HasValue ? _target.Value.Ticks.GetHashCode() : -1;
        }
    }

    protected override bool UpdateOwnControls(Pointer pointer)
    {
        _foot.Update(pointer);
        if (_medianSwitch.Changed)
        {
            ChartOptions.HistogramMedian = MedianOn;
            Invalidate();
        }
        // Reports whether the pointer is over the footer bar.
        return _foot.Contains(pointer.X, pointer.Y);
    }

    protected override void DrawOwnControls()
    {
        GameCanvas.Draw(_foot.Sketch);
    }

    // Equal-width bins over the real range, at most MaxBins, width from the shared helper
    internal static (Bins<long> bins, BinCounts counts) BinsOf(TimeTicks[] sorted)
    {
        // Correct only for ascending input; lower is passed both as the range start and as the
        // last argument.
        long lower = sorted[0].Ticks;
        Bins<long> bins = Bins.Frames(Durations.Times, lower, sorted[^1].Ticks,
            MetricHelper.HistogramBinWidth(sorted), MaxBins, lower);
        // Each time is counted into a bin by its raw tick value.
        return (bins, bins.Count(sorted.Select(t => t.Ticks)));
    }

    protected override void Build(ChartStyle style)
    {
        _foot.Place(Sketch.Metrics, style, Panel.X + Panel.Width / 2f, Panel.Bottom - 6f, 0.5f, 1f, Panel);
        if (_bins == null)
        {
            DrawAxisLines(false);
            return;
        }
        int n = _bins.All.Count;
        Color fill = _isSegment ? ChartPalette.Current.SegmentFill : ChartPalette.Current.RoomFill;
        TextStyle small = SctChartStyle.Small(style);
        _y = new Scale<double>(Numbers.Integers, 0, _counts.Tallest, Plot.Bottom, Plot.Y);
        // Caps the total width at 120 units per bin, so 3 bins span at most 360 units starting at
        // Plot.X instead of stretching.
        _bands = new Bands(n, Plot.X, Math.Min(Plot.Width, n * 120f));
        double[] lengths = new double[n];
        string[] labels = new string[n];
        for (int i = 0; i < n; i++)
        {
            lengths[i] = _counts.Counts[i];
            // Drop count labels on bars too short to hold them
            labels[i] = Plot.Bottom - _y.At(lengths[i]) > 20f ? _counts.Counts[i].ToString() : "";
        }
        Paint.YAxis(Sketch, Plot, _y.Ticks(MaxYTicks), style);
        Paint.Bars(Sketch, _bands, _y, lengths, 0, GameCanvas.ToRgba(fill));
        Paint.BarValues(Sketch, _bands, _y, lengths, 0, labels, small, 3f);
        DrawAxisLines(false);
        // Lift every other edge label so adjacent labels do not crowd
        for (int i = 0; i <= n; i++)
        {
            // n bins have n + 1 edges; the last edge is the right end of the final band.
            float x = MathF.Round(i == n ? _bands.BandStart(n - 1) + _bands.Width : _bands.BandStart(i));
            long edge = i == n ? _bins.All[^1].Upper : _bins.All[i].Lower;
            // Odd edges get a 25-unit tick and text 30 below the plot, even ones 5 and 10.
            bool lifted = i % 2 != 0;
            float mark = lifted ? 25f : 5f;
            float text = lifted ? 30f : 10f;
            Sketch.Fill(new Area(x, Plot.Bottom, 1f, mark), style.Axis);
            Sketch.Text(new TimeTicks(edge).ToString(), x, Plot.Bottom + text, small, 0.5f, 0f);
        }
        DrawLines(style, n);
    }

    private void DrawLines(ChartStyle style, int count)
    {
        // Maps time onto the same horizontal span as the bars, so reference lines line up with the
        // bins.
        Scale<long> axis = new(Durations.Times, _bins.All[0].Lower, _bins.All[^1].Upper,
            _bands.BandStart(0), _bands.BandStart(count - 1) + _bands.Width);
        Rgba targetColor = GameCanvas.ToRgba(ChartPalette.Current.Target);
        List<string> names = new();
        List<Rgba> colors = new();
        if (MedianOn)
        {
            Paint.ReferenceX(Sketch, Plot, axis, _median, "", style with
            {
                Reference = Rgba.White,
                ReferenceThickness = 1f
            });
            names.Add(DialogText.LabelValue(Dialog.Clean("SCT_CHART_STAT_MEDIAN")!,
                new TimeTicks(_median)));
            colors.Add(Rgba.White);
        }
        // Only a positive target is drawn.
        if (_target is { Ticks: > 0 } target)
        {
            Paint.ReferenceX(Sketch, Plot, axis, target.Ticks, "", style with
            {
                Reference = targetColor,
                Dash = 0f
            });
            names.Add(DialogText.Format("SCT_CHART_TARGET_FMT", target));
            colors.Add(targetColor);
        }
        // No legend when neither line is shown.
        if (names.Count == 0) return;
        // Right-aligned to the plot and 55 units below it, clear of the lifted edge labels at 30.
        Paint.Legend(Sketch, Plot.Right - Paint.LegendWidth(Sketch, names, style),
            Plot.Bottom + 55f, names, colors, style);
    }

    /// <summary>
    /// The bar runs from the zero baseline up to the bin's count.
    /// </summary>
    private Area BarOf(int bin) => Paint.Bar(_bands, bin, _y.At(0), _y.At(_counts.Counts[bin]));

    public override HoverInfo HitTest(Vector2 mouseHudPos)
    {
        if (_bins == null) return null;
        EnsureBuilt();
        int bin = _bands.IndexAt(mouseHudPos.X);
        // A negative index means the pointer is outside every band, and an empty bin has no bar to
        // hover.
        if (bin < 0 || _counts.Counts[bin] == 0) return null;
        // Empty space between bars and panel edges is not part of any bin
        if (!BarOf(bin).Contains(mouseHudPos.X, mouseHudPos.Y)) return null;
        return InfoOf(bin);
    }

    public override HoverInfo Locate(string key)
    {
        if (_bins == null || key == null || !key.StartsWith(BinKey)
            || !long.TryParse(key.AsSpan(BinKey.Length), out long lower))
            return null;
        EnsureBuilt();
        for (int bin = 0; bin < _bins.All.Count; bin++)
        {
            if (_bins.All[bin].Lower != lower) continue;
            // A matching edge whose bin is empty yields no hover, the same as an edge that no
            // longer exists.
            return _counts.Counts[bin] > 0 ? InfoOf(bin) : null;
        }
        return null;
    }

    private HoverInfo InfoOf(int bin)
    {
        Area bar = BarOf(bin);
        Vector2 node = new(bar.X + bar.Width / 2f, bar.Y);
        // When LastHover reports a match, the kept info is returned and the text is not rebuilt.
        if (LastHover(bin, node, out HoverInfo kept)) return kept;
        int count = _counts.Counts[bin];
        // Share of all runs, for example 3 of 40 runs gives 7.5.
        double percent = 100.0 * count / _times.Count;
        string on = DialogText.Format(count == 1 ? "SCT_CHART_BIN_ONE_RUN_FMT" : "SCT_CHART_BIN_RUNS_FMT",
            count, percent.ToString("F1"));
        // The range is written in half-open interval notation from the bin's lower to upper edge.
        string note = $"{on}\n[{new TimeTicks(_bins.All[bin].Lower)}, {new TimeTicks(_bins.All[bin].Upper)})";
        return KeepHover(new HoverInfo(note, node, BinKey + _bins.All[bin].Lower, bin));
    }

    // Mark = bin; outline the bar itself
    public override void DrawHighlight(HoverInfo info)
    {
        // Rejects marks outside the current bins, such as info kept from an earlier state.
        if (_bins == null || info.Mark < 0 || info.Mark >= _bins.All.Count) return;
        DrawOutline(BarOf(info.Mark));
    }
}
