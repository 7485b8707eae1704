/*
 * Caches a single TextMetrics for the last font and size seen. A new pair calls the builder and
 * bumps Version, so callers can tell when measurements have changed.
 */
using System;

namespace Celeste.Mod.CelesteCharts;

/// <summary>Keeps the last text metrics built, and builds new ones only when the font or the size changes.</summary>
internal sealed class TextMetricsCache
{
    private object? _font;
    private float _size;
    private TextMetrics? _metrics;

    public int Version { get; private set; }

    /// <summary>The metrics for this font and size, measured by <paramref name="build"/> only when either has changed.</summary>
    public TextMetrics For(object font, float size, Func<TextMetrics> build)
    {
        // The font is compared as an object, which is by reference, and the size is compared
        // exactly.
        if (_metrics is not null && font == _font && size == _size)
            return _metrics;

        // The builder runs before any field is updated, so if it throws, the previous entry stays
        // in place.
        TextMetrics metrics = build();
        _font = font;
        _size = size;
        _metrics = metrics;
        Version++;

        return metrics;
    }
}
