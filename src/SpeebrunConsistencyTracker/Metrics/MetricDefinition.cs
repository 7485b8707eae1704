/*
 * One metric of MetricTable: its labels, its compute function, its setting and default output,
 * and where it sits in the menu; with the groups the menu shows and the value a metric computes.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.SpeebrunConsistencyTracker.Domain.Sessions;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Metrics;

public enum MetricGroup
{
    Times,
    Spread,
    Runs,
    ExportOnly
}

/// <summary>A metric's value for the whole segment and, for an export, one value per room.</summary>
public sealed record MetricResult(string Value, List<string> RoomValues);

public sealed class MetricDefinition
{
    public string LabelKey { get; init; }
    public Func<SpeebrunConsistencyTrackerModuleSettings, string> CsvHeader { get; init; }
    /// <summary>Null for a metric the overlay never shows.</summary>
    public Func<SpeebrunConsistencyTrackerModuleSettings, string> OverlayName { get; init; }
    /// <summary>Takes the session, the shared cache and whether the values are for an export.</summary>
    public Func<PracticeSession, MetricContext, bool, MetricResult> Compute { get; init; }
    public Func<SpeebrunConsistencyTrackerModuleSettings, MetricOutputChoice> Get { get; init; }
    public Action<SpeebrunConsistencyTrackerModuleSettings, MetricOutputChoice> Set { get; init; }
    public MetricOutputChoice Default { get; init; }
    public MetricGroup Group { get; init; }
    public int MenuSlot { get; init; }
    /// <summary>The metric means nothing until a target time is set.</summary>
    public bool NeedsTarget { get; init; }
}
