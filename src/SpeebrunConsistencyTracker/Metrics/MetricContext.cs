/*
 * A cache of computed values for one computation over one session, so metrics that share a sorted
 * list, a mean or a median compute it once.
 */
using System;
using System.Collections.Generic;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Metrics;

public sealed class MetricContext
{
    private readonly Dictionary<string, object> _values = new();

    /// <summary>The value cached under the key, computed and cached on the first call.</summary>
    public T GetOrCompute<T>(string key, Func<T> compute)
    {
        if (_values.TryGetValue(key, out object value))
            return (T)value;
        T computed = compute();
        _values[key] = computed;
        return computed;
    }
}
