/*
 * Fits chart text into small spaces. Truncate cuts text from its middle, LargestScale finds the
 * biggest drawing scale that fits a box, and Stride finds how many axis labels to skip so that the
 * printed ones keep a gap.
 */
using System;
using System.Collections.Generic;

namespace Celeste.Mod.CelesteCharts
{
    /// <summary>
    /// Fitting text and strings of digits into the space between one axis
    /// mark and the next.
    /// </summary>
    internal static class TextFit
    {
        public const string Ellipsis = "…";

        /// <summary>
        /// Fits text into a width by dropping from its middle rather than
        /// its end, keeping its front and, from keepFrom on, its back,
        /// joined by an ellipsis.
        ///
        /// The back is kept from the first occurrence of keepFrom, or from
        /// the last one when the first leaves too much to fit.
        /// </summary>
        public static string Truncate(string text, float width, Func<string, float> measure, string keepFrom = " · ")
        {
            if (measure(text) <= width)
            {
                return text;
            }

            // IndexOf finds an empty string at index 0, which would make the whole text the tail,
            // so an empty keepFrom means no tail.
            int hold = keepFrom.Length == 0 ? -1 : text.IndexOf(keepFrom, StringComparison.Ordinal);
            if (hold >= 0 && measure(Ellipsis + text.Substring(hold)) > width)
            {
                hold = text.LastIndexOf(keepFrom, StringComparison.Ordinal);
            }

            string head = hold < 0 ? text : text.Substring(0, hold);
            string tail = hold < 0 ? "" : text.Substring(hold);

            // Binary search for the longest prefix of head that still fits with the ellipsis and
            // tail, assuming measure grows with length. keep rounds up so that lo always moves and
            // the loop ends.
            int lo = 0;
            int hi = head.Length - 1;
            while (lo < hi)
            {
                int keep = (lo + hi + 1) / 2;

                if (measure(head.Substring(0, keep).TrimEnd() + Ellipsis + tail) <= width)
                {
                    lo = keep;
                }
                else
                {
                    hi = keep - 1;
                }
            }

            // The tail is never shortened, so the result is wider than width when the ellipsis and
            // tail alone are.
            return lo <= 0
                ? Ellipsis + tail
                : head.Substring(0, lo).TrimEnd() + Ellipsis + tail;
        }

        /// <summary>
        /// The largest a picture of text may be drawn at for it to fit both
        /// the width and the height it is given, and at most the size asked
        /// for. Never negative.
        /// </summary>
        public static float LargestScale(float widthAtOne, float lineHeightAtOne, float width, float height, float most)
        {
            // Measurements of zero or less are skipped rather than divided by. Width at one 200,
            // line height 40, a 100 by 30 box and most 1 give min(1, 0.5, 0.75) = 0.5.
            float scale = most;

            if (widthAtOne > 0)
            {
                scale = Math.Min(scale, width / widthAtOne);
            }
            if (lineHeightAtOne > 0)
            {
                scale = Math.Min(scale, height / lineHeightAtOne);
            }

            return Math.Max(0, scale);
        }

        /// <summary>
        /// How many ticks can go between one printed and the next so that the
        /// printed ones never meet.
        /// </summary>
        public static int Stride(
            IReadOnlyList<float> centres,
            IReadOnlyList<float> widths,
            float gap = 6f)
        {
            int n = centres.Count;
            if (widths.Count != n)
            {
                throw new ArgumentException("one width per centre", nameof(widths));
            }

            // The printed ticks are those at multiples of the stride, and centres are taken to run
            // left to right. If no stride below n works, stride n prints only the first tick; zero
            // or one tick gives 1.
            for (int stride = 1; stride < Math.Max(2, n); stride++)
            {
                if (Fits(centres, widths, gap, stride))
                {
                    return stride;
                }
            }

            return Math.Max(1, n);
        }

        private static bool Fits(
            IReadOnlyList<float> centres,
            IReadOnlyList<float> widths,
            float gap,
            int stride)
        {
            for (int j = stride; j < centres.Count; j += stride)
            {
                // With centres 0, 20, 40, 60, widths 16 and gap 6, stride 1 leaves 12 - 8 = 4 and
                // fails, while stride 2 leaves 32 - 8 = 24 and is returned.
                float left = centres[j - stride] + widths[j - stride] / 2;
                float right = centres[j] - widths[j] / 2;

                if (right - left < gap)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
