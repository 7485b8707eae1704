/*
 * The kinds of line a chart can draw, with None as the zero default.
 */
using Microsoft.Xna.Framework;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Entities;

public enum LineKind
{
    None = 0,
    Attempt = 1,
    Sob = 2,
    Baseline = 3
}
