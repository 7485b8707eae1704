/*
 * Holds a sample's five summary values, of any element type, as one immutable record;
 * Box.FromSorted fills it and Box.Place turns it into pixel marks.
 */
using System;

namespace Celeste.Mod.CelesteCharts
{
    /// <summary>
    /// Five numbers of a sorted sample: the extremes, the quartiles and the median.
    /// </summary>
    internal readonly record struct FiveNumbers<T>(T Low, T Q1, T Median, T Q3, T High)
        : IEquatable<FiveNumbers<T>>
    {
        public T Low { get; init; } = Low;
        public T Q1 { get; init; } = Q1;
        public T Median { get; init; } = Median;
        public T Q3 { get; init; } = Q3;
        public T High { get; init; } = High;
    }
}
