/*
 * Summarises a sorted sample into five numbers, maps them and any outliers through a scale into
 * pixel marks, and hit-tests those marks along one axis. FromSorted builds the FiveNumbers, Place
 * turns them into a BoxMarks, and PartAt reports which mark a cursor pixel falls on. A null
 * summary becomes the shared Empty marks. Their NaN values make IsEmpty true and PartAt answer
 * None.
 */
using System;
using System.Collections.Generic;

namespace Celeste.Mod.CelesteCharts
{
    /// <summary>
    /// A box plot's marks in pixels. <see cref="IsEmpty"/> holds when any of them is not
    /// finite.
    /// </summary>
    internal sealed record BoxMarks(float Low, float Q1, float Median, float Q3, float High, float[] Outliers)
    {
        public float Low { get; init; } = Low;
        public float Q1 { get; init; } = Q1;
        public float Median { get; init; } = Median;
        public float Q3 { get; init; } = Q3;
        public float High { get; init; } = High;

        /// <summary>
        /// Pixels of the outliers; empty for none.
        /// </summary>
        public float[] Outliers { get; init; } = Outliers;

        public bool IsEmpty => !float.IsFinite(Low) || !float.IsFinite(Q1) ||
            !float.IsFinite(Median) || !float.IsFinite(Q3) || !float.IsFinite(High) ||
            Array.Exists(Outliers, value => !float.IsFinite(value));

        /// <summary>
        /// Every comparison PartAt makes against NaN fails, so on these marks it always answers
        /// None.
        /// </summary>
        public static readonly BoxMarks Empty = new(
            float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, []);

        #region Hovering

        private const float TOLERANCE = 4f;

        /// <summary>
        /// The part under a horizontal pixel, nearest within the tolerance; the box
        /// itself as the fallback, and <c>None</c> elsewhere.
        /// </summary>
        public BoxPart PartAt(float pixel, float tolerance = TOLERANCE)
        {
            BoxPart best = BoxPart.None;
            // Starting at the tolerance makes the match inclusive at the radius: with the default
            // 4, a mark exactly 4 pixels off still counts.
            float bestDistance = tolerance;

            void Consider(float at, BoxPart part)
            {
                float distance = Math.Abs(pixel - at);
                // The <= lets a later mark win a tie: with Q1 at 10, Median at 14 and the pixel at
                // 12, both are 2 away and Median is chosen.
                if (distance <= bestDistance)
                    (bestDistance, best) = (distance, part);
            }

            Consider(Low, BoxPart.Low);
            Consider(Q1, BoxPart.Q1);
            Consider(Median, BoxPart.Median);
            Consider(Q3, BoxPart.Q3);
            Consider(High, BoxPart.High);

            if (best != BoxPart.None)
                return best;

            // Min and Max let the box fallback work whether the scale puts Q1 left or right of Q3.
            bool insideBox = pixel >= Math.Min(Q1, Q3) && pixel <= Math.Max(Q1, Q3);
            return insideBox ? BoxPart.Box : BoxPart.None;
        }
        #endregion
    }

    /// <summary>
    /// Five numbers and their outliers placed on a scale.
    /// </summary>
    internal static class Box
    {
        public static BoxMarks Place<T>(
            Scale<T> scale, FiveNumbers<T>? numbers,
            IReadOnlyList<T> outliers = null)
        {
            if (numbers is not FiveNumbers<T> fiveNumbers)
                return BoxMarks.Empty;

            // Null outliers give an empty array, as the empty-for-none rule of BoxMarks requires.
            float[] pixels = new float[outliers?.Count ?? 0];
            for (int index = 0; index < pixels.Length; index++)
                pixels[index] = scale.At(outliers[index]);

            return new BoxMarks(
                scale.At(fiveNumbers.Low), scale.At(fiveNumbers.Q1), scale.At(fiveNumbers.Median),
                scale.At(fiveNumbers.Q3), scale.At(fiveNumbers.High), pixels);
        }

        /// <summary>
        /// <paramref name="sorted"/> sorted ascending; <paramref name="percentile"/> gives
        /// the quartiles and the median. Null when <paramref name="sorted"/> is empty.
        /// </summary>
        public static FiveNumbers<T>? FromSorted<T>(
            IReadOnlyList<T> sorted, Func<IReadOnlyList<T>, int, T> percentile)
        {
            if (sorted.Count == 0)
                return null;

            // The extremes come straight from the ends, so a one-element sample has Low equal to
            // High. Only the quartiles and the median go through the percentile callback, with 25,
            // 50 and 75.
            return new FiveNumbers<T>(
                sorted[0], percentile(sorted, 25), percentile(sorted, 50),
                percentile(sorted, 75), sorted[^1]);
        }
    }
}
