/*
 * Runs one draw callback at a time and stops the batch at its first exception. The exception is
 * reported along with its item, and the failed flag the caller passes in is set. Every later call
 * sharing that flag returns false without drawing.
 */
using System;

namespace Celeste.Mod.CelesteCharts;

/// <summary>
/// Latches failure across a batch of draws.
///
/// Once one draw has thrown, the loop that was feeding it stops: the first failure is
/// the one reported, and the rest of the batch is dropped rather than drawn.
/// </summary>
internal static class DrawGuard
{
    /// <summary>
    /// Run <paramref name="draw"/> for one item, unless an earlier one already failed.
    /// A failure goes to <paramref name="report"/> once, with the item and the exception.
    /// </summary>
    public static bool TryDraw<T>(T item, ref bool failed, Action<T> draw, Action<T, Exception> report)
    {
        if (failed)
        {
            return false;
        }

        try
        {
            draw(item);
            return true;
        }
        catch (Exception ex)
        {
            // The flag is set before report runs, so even if report throws, the batch stays
            // stopped.
            failed = true;
            report(item, ex);
            return false;
        }
    }
}
