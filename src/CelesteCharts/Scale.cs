/*
 * Maps values of one kind onto a span of positions by straight-line interpolation. Comparing,
 * taking fractions, mapping back and choosing ticks are left to its IValueKind. At and ValueAt
 * undo one another, Ticks places the kind's chosen marks through At, and Linked builds a second
 * scale over the same two positions from converted ends.
 */
using System;
using System.Collections.Generic;

namespace Celeste.Mod.CelesteCharts
{
    /// <summary>
    /// A mapping between two value spaces: values of T on one side, screen
    /// coordinates (or anything else) on the other.
    /// </summary>
    internal sealed class Scale<T>
    {
        public IValueKind<T> Kind { get; }

        public T Min { get; }
        public T Max { get; }

        /// <summary>Where Min and Max sit on the other side of the mapping.</summary>
        public float Start { get; }
        public float End { get; }

        public Scale(IValueKind<T> kind, T min, T max, float start, float end)
        {
            Kind = kind;

            // a scale whose ends are the wrong way round says nothing new
            if (kind.Compare(min, max) > 0)
            {
                (min, max) = (max, min);
            }

            // Min is always the smaller end and always sits at Start, so an axis that runs
            // backwards on screen needs a Start larger than End, not reversed min and max.
            Min = min;
            Max = max;
            Start = start;
            End = end;
        }

        /// <summary>Where a value falls between Start and End.</summary>
        public float At(T value)
        {
            // With Min 0, Max 100, Start 10 and End 210, the value 25 is a fraction 0.25 along and
            // lands at 10 + 0.25 * 200 = 60.
            return Start + (float)Kind.Fraction(value, Min, Max) * (End - Start);
        }

        /// <summary>The value at a position along the scale, the inverse of At.</summary>
        public T ValueAt(float pixel)
        {
            // On that scale, position 60 gives (60 - 10) / 200 = 0.25 and so the value 25; a scale
            // of no length answers its middle rather than dividing by zero.
            double fraction = End == Start ? 0.5 : (pixel - Start) / (double)(End - Start);
            return Kind.Between(Min, Max, fraction);
        }

        /// <summary>The same extent measured in another space, so that two axes
        /// which must line up are derived rather than nearly agreeing.</summary>
        public Scale<TR> Linked<TR>(IValueKind<TR> kind, Func<T, TR> convert)
        {
            // Handing the constructor ends in the wrong order would swap the values but not the
            // positions, so a decreasing convert would put each end at the other's place.
            TR low = convert(Min);
            TR high = convert(Max);

            // a backwards mapping presents its extent wrongly ordered, so its
            // ends are swapped along with the positions they sit at
            return kind.Compare(low, high) <= 0 ? new Scale<TR>(kind, low, high, Start, End) : new Scale<TR>(kind, high, low, End, Start);
        }

        public IReadOnlyList<PlacedTick<T>> Ticks(int maxTicks)
        {
            IReadOnlyList<Tick<T>> ticks = Kind.Ticks(Min, Max, maxTicks);
            PlacedTick<T>[] placed = new PlacedTick<T>[ticks.Count];

            for (int i = 0; i < ticks.Count; i++)
            {
                placed[i] = new PlacedTick<T>(ticks[i].Value, ticks[i].Label, At(ticks[i].Value));
            }

            return placed;
        }
    }
}
