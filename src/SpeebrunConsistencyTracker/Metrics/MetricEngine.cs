/*
 * Computes the metrics switched on for one output over the current session. The overlay asks every
 * frame, so each output's results are kept until the session records or deletes something, another
 * session takes over, or the settings change (InvalidateSettingsHash).
 */
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Metrics;

public static class MetricEngine
{
    private static readonly Dictionary<MetricOutput, (PracticeSession Session, int Revision, int Settings, List<(MetricDefinition, MetricResult)> Results)> Cache = new();
    private static int _settingsHash;

    /// <summary>Makes the next request compute again, after a metric setting changed.</summary>
    public static void InvalidateSettingsHash() => _settingsHash++;

    /// <summary>The metrics switched on for <paramref name="output"/>, in MetricTable order, with their values;
    /// one that needs a target is left out while none is set.</summary>
    public static List<(MetricDefinition Metric, MetricResult Result)> Compute(PracticeSession session, MetricOutput output)
    {
        if (Cache.TryGetValue(output, out var cached) && cached.Session == session &&
            cached.Revision == session.Revision && cached.Settings == _settingsHash)
            return cached.Results;

        SpeebrunConsistencyTrackerModuleSettings settings = SpeebrunConsistencyTrackerModule.Settings;
        bool hasTarget = settings.GetTargetTime().Ticks > 0;
        MetricContext context = new();
        List<(MetricDefinition, MetricResult)> results = [.. MetricTable.All
            .Where(m => MetricHelper.IsMetricEnabled(m.Get(settings), output) && (hasTarget || !m.NeedsTarget))
            .Select(m => (m, m.Compute(session, context, output == MetricOutput.Export)))];
        Cache[output] = (session, session.Revision, _settingsHash, results);
        return results;
    }
}
