/*
 * Which of the trajectory chart's three highlighted lines (sum of best, best run, latest attempt)
 * lie on one another.
 */
namespace Celeste.Mod.SpeebrunConsistencyTracker.Metrics;

public enum LineCoincidence
{
    Neither,
    SobIsBest,
    LastIsBest,
    AllThree
}
