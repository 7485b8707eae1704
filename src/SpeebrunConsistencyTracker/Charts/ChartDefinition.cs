/*
 * One chart the overlay offers: its type, the dialog key of its name, and its enable setting.
 */
using System;
using Celeste.Mod.SpeebrunConsistencyTracker.Enums;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

internal sealed record ChartDefinition(GraphType Type, string LabelKey,
    Func<SpeebrunConsistencyTrackerModuleSettings, bool> Get, Action<SpeebrunConsistencyTrackerModuleSettings, bool> Set);
