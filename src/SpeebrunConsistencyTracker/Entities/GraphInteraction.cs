/*
 * A value passed from the graph to its host page, holding a step count or a delete request, or
 * None when neither applies.
 */
namespace Celeste.Mod.SpeebrunConsistencyTracker.Entities;

/// <summary>
/// A gesture the graph passes on to the page that hosts it: a number of navigation
/// steps, or a delete request.
/// </summary>
public readonly record struct GraphInteraction(int NavigationSteps, bool DeleteRequested)
{
    public static readonly GraphInteraction None = new(0, false);
    public static readonly GraphInteraction Delete = new(0, true);
    /// <summary>
    /// A navigate result never requests a delete.
    /// </summary>
    public static GraphInteraction Navigate(int steps) => new(steps, false);
}
