/*
 * The part of TrajectoryChart that draws what every highlighted line goes over: the reference at
 * zero and each attempt that is neither the best run nor the latest. LinesBehind keeps one sketch
 * for the plain state and one for the dimmed, each redrawn only once the layout or the style has
 * moved on since it was drawn.
 */
using Celeste.Mod.CelesteCharts;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

internal sealed partial class TrajectoryChart {
    /// <summary>
    /// The background lines for the dim state asked for, drawn again only for a newer layout or
    /// another style.
    /// </summary>
    private Sketch LinesBehind(bool dimmed) {
        if (dimmed) {
            if (_dimmed == null || _dimmedFor != _layoutVersion || !ReferenceEquals(_dimmedStyle, Style)) {
                _dimmed = DrawBehind(_dimmed, 0.35f);
                _dimmedFor = _layoutVersion;
                _dimmedStyle = Style;
            }
            return _dimmed;
        }
        if (_bright == null || _brightFor != _layoutVersion || !ReferenceEquals(_brightStyle, Style)) {
            _bright = DrawBehind(_bright, 1f);
            _brightFor = _layoutVersion;
            _brightStyle = Style;
        }
        return _bright;
    }

    /// <summary>
    /// The reference keeps its full colour in both states, so zero stays readable under a hover;
    /// the attempts keep half their white, times the fade.
    /// </summary>
    private Sketch DrawBehind(Sketch sketch, float fade) {
        sketch ??= new Sketch(Sketch.Metrics);
        sketch.Clear();
        Paint.Line(sketch, new LinePoints([_bands.BandStart(0), RightEdge(_rooms - 1)], [_baselineY, _baselineY]),
            LineColor(BaselineId), Style.ReferenceThickness);
        int n = _model.Attempts.Count;
        // The best run and the latest attempt are always drawn over these by DrawLitLines.
        for (int i = 0; i < n; i++)
            if (i != _scope.BestIdx && i != n - 1) Paint.Line(sketch, _lines[i], Rgba.White.Times(0.5f * fade), 1.5f);
        return sketch;
    }
}
