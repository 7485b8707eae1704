/*
 * Turns sampled values into pixel line series and answers questions about them: placing,
 * hit-testing, stepping and splitting. Polyline.Place maps both value lists through their scales
 * into a LinePoints. A LinePoints keeps the x and y arrays plus ascending break indexes that cut
 * it into pieces. Lookups binary-search x when the vertices ascend and fall back to linear scans
 * otherwise. Steps and SplitAtY read a LinePoints and build a new one, keeping breaks so that
 * separate pieces never get joined.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.CelesteCharts
{
    /// <summary>
    /// A line series in pixels: one vertex per sample, in the samples' order, with
    /// <see cref="Breaks"/> the indexes where the series does not lead from the previous
    /// one. Nearest returns an index, never a distance.
    /// </summary>
    internal sealed class LinePoints
    {
        /// <param name="breaks">Ascending indexes into the vertices; empty for none.</param>
        public LinePoints(float[] x, float[] y, int[] breaks = null)
        {
            // Each vertex needs both coordinates. The arrays are stored as given, by reference.
            if (x.Length != y.Length)
                throw new ArgumentException("one y per x", nameof(y));

            X = x;
            Y = y;
            Breaks = breaks ?? [];

            // Breaks must strictly ascend, so a repeated index throws too. JoinsPrevious depends
            // on this order for its binary search.
            for (int index = 1; index < Breaks.Length; index++)
            {
                if (Breaks[index] <= Breaks[index - 1])
                    throw new ArgumentException("breaks must ascend", nameof(breaks));
            }

            // A scatter drawn over a line chart can come out of order; the index does not
            // answer then, the linear scan does.
            Ascending = true;
            // Equal neighbouring x still counts as ascending. Any drop turns the search-based
            // lookups off, and so does a NaN x, because comparisons with NaN fail.
            for (int index = 1; index < x.Length && Ascending; index++)
                Ascending = x[index] >= x[index - 1];
        }

        public float[] X { get; }
        public float[] Y { get; }
        public int[] Breaks { get; }
        public bool Ascending { get; }

        public int Count => X.Length;

        /// <summary>True when this vertex leads from the one before it (not a new piece).</summary>
        public bool JoinsPrevious(int index) =>
            index > 0 && Array.BinarySearch(Breaks, index) < 0;

        /// <summary>
        /// Index of the series' x nearest the pixel; -1 when empty. On ties the lower
        /// index wins.
        /// </summary>
        public int NearestX(float pixel)
        {
            if (Count == 0)
                return -1;

            // With unordered x this is a linear scan in x alone (NaN y) with no radius. Its strict
            // comparison also gives ties to the lower index.
            if (!Ascending)
                return Nearest(pixel, float.NaN, float.PositiveInfinity);

            // high is the first vertex right of the pixel, so the answer is that vertex or the one
            // before it.
            int high = FirstAbove(pixel);
            if (high == 0)
                return 0;
            // The vertex before high may share its x with earlier ones; the first of them answers.
            int low = high - 1;
            while (low > 0 && X[low - 1] == X[low])
                low--;
            if (high == Count)
                return low;

            // The <= gives ties to the lower index: with X 0, 10, 20 and the pixel at 15, both
            // neighbours are 5 away and index 1 wins.
            return pixel - X[low] <= X[high] - pixel ? low : high;
        }

        /// <summary>
        /// Highest index whose pixel is at or before, on an ascending series; -1 before every
        /// point and on a series that is not ascending.
        /// </summary>
        public int LastAtOrBefore(float pixel) => Ascending ? FirstAbove(pixel) - 1 : -1;

        /// <summary>
        /// Index of the vertex nearest this point, <paramref name="within"/> pixels
        /// (radius; inclusive at the radius); -1 when none is. <paramref name="y"/> NaN
        /// measures in x alone (hit-testing a scatter). A vertex at an equal distance keeps
        /// the earlier one.
        /// </summary>
        public int Nearest(
            float x, float y, float within = float.PositiveInfinity)
        {
            int found = -1;
            // Distances are compared squared to avoid square roots. A radius of 4 becomes 16, so a
            // vertex 3 across and 3 down (18) is out.
            float bestDistance = within * within;

            for (int index = 0; index < Count; index++)
            {
                float dx = X[index] - x;
                // A NaN y zeroes the vertical term, so only x is measured.
                float dy = float.IsNaN(y) ? 0 : Y[index] - y;
                float distance = dx * dx + dy * dy;

                // The second clause admits a first vertex lying exactly on the radius, which a
                // strict test would miss. After that, only a strictly closer vertex replaces it.
                if (distance < bestDistance || (found < 0 && distance <= bestDistance))
                {
                    found = index;
                    bestDistance = distance;
                }
            }

            return found;
        }

        /// <summary>
        /// Height of the line at a horizontal pixel, interpolated across one piece; NaN
        /// where there is nothing to interpolate (outside the pieces or on a scatter's
        /// unordered points). Binary search over the ascending x; where several vertices
        /// share the pixel's x the last of them answers.
        /// </summary>
        public float YAt(float pixel)
        {
            if (!Ascending)
                return float.NaN;

            // First vertex right of the pixel; the piece ends are the breaks and the bounds.
            int high = FirstAbove(pixel);
            // The pixel lies left of every vertex.
            if (high == 0)
                return float.NaN;

            // Onto a vertex: the height there, never the interpolation's 0 * inf.
            if (X[high - 1] == pixel)
                return Y[high - 1];
            // The pixel is right of the last vertex, or the next vertex starts a new piece, so no
            // segment spans the pixel.
            if (high == Count || !JoinsPrevious(high))
                return float.NaN;

            // Here X[high - 1] < pixel < X[high], so the denominator is positive. With X 10 and
            // 20, Y 100 and 60, and pixel 15: t is 0.5 and the height is 80.
            float t = (pixel - X[high - 1]) / (X[high] - X[high - 1]);
            return Y[high - 1] + t * (Y[high] - Y[high - 1]);
        }

        /// <summary>Index of the first vertex whose x is right of the pixel; Count when none.</summary>
        private int FirstAbove(float pixel)
        {
            // An upper-bound search: vertices at the pixel move low past them, so all equal x
            // values count as at or before. The result only means something when Ascending holds.
            int low = 0, high = Count;

            while (low < high)
            {
                int middle = (low + high) / 2;

                if (X[middle] <= pixel)
                    low = middle + 1;
                else
                    high = middle;
            }

            return low;
        }
    }

    internal static class Polyline
    {
        /// <summary>
        /// Line chart points placed by two scales; <paramref name="breaks"/>, when given,
        /// are the indexes where the line does not join the point before.
        /// </summary>
        public static LinePoints Place<TX, TY>(
            Scale<TX> x, Scale<TY> y,
            IReadOnlyList<TX> xs, IReadOnlyList<TY> ys, IReadOnlyList<int> breaks = null)
        {
            // Checked before any scaling; the LinePoints constructor checks the same thing again.
            if (xs.Count != ys.Count)
                throw new ArgumentException("one y per x", nameof(ys));

            float[] pixelX = new float[xs.Count];
            float[] pixelY = new float[xs.Count];

            for (int index = 0; index < pixelX.Length; index++)
            {
                pixelX[index] = x.At(xs[index]);
                pixelY[index] = y.At(ys[index]);
            }

            int[] pieceBreaks = null;
            // The breaks are copied into an array. The LinePoints constructor then checks their
            // order and throws unless they strictly ascend.
            if (breaks is not null)
            {
                pieceBreaks = new int[breaks.Count];
                for (int index = 0; index < pieceBreaks.Length; index++)
                    pieceBreaks[index] = breaks[index];
            }

            return new LinePoints(pixelX, pixelY, pieceBreaks);
        }

        /// <summary>
        /// Index of the line nearest a pixel, <paramref name="within"/> vertical pixels
        /// (inclusive at the radius; the first of equally near ones wins); -1 when none is
        /// that close. Only lines whose <see cref="LinePoints.YAt"/> answers at
        /// <paramref name="x"/> take part.
        /// </summary>
        public static int NearestLine(
            IReadOnlyList<LinePoints> lines, float x, float y, float within = float.PositiveInfinity)
        {
            int found = -1;
            // Distance here is vertical only and not squared, so within is compared directly in
            // pixels.
            float bestDistance = within;

            for (int index = 0; index < lines.Count; index++)
            {
                float height = lines[index].YAt(x);
                // A line whose pieces do not span x, or whose points are unordered, is skipped.
                if (float.IsNaN(height))
                    continue;

                float distance = Math.Abs(height - y);
                // Same tie rule as LinePoints.Nearest: the first match may lie exactly on the
                // radius, and after that the earliest of equally near lines stays.
                if (distance < bestDistance || (found < 0 && distance <= bestDistance))
                {
                    found = index;
                    bestDistance = distance;
                }
            }

            return found;
        }

        /// <summary>
        /// The series with horizontal and vertical segments between joined points.
        /// <see cref="StepMode.After"/> holds the earlier height up to the next x,
        /// <see cref="StepMode.Before"/> takes the next height from the earlier x, and
        /// <see cref="StepMode.Middle"/> switches heights halfway between them.
        /// </summary>
        /// <remarks>
        /// <paramref name="endX"/> extends the last vertex's height to that x. A break is
        /// kept as a break in the result.
        /// </remarks>
        public static LinePoints Steps(
            LinePoints line, StepMode mode = StepMode.After, float? endX = null)
        {
            // At most three output points per input vertex, since Middle adds two corners before
            // each joined vertex.
            List<float> x = new(line.Count * 3), y = new(line.Count * 3);
            List<int> breaks = [];

            for (int index = 0; index < line.Count; index++)
            {
                // Corner points go in before the vertex itself. From (0,5) to (10,8): After gives
                // (0,5),(10,5),(10,8); Before gives (0,5),(0,8),(10,8); Middle gives
                // (0,5),(5,5),(5,8),(10,8).
                if (index > 0 && line.JoinsPrevious(index))
                {
                    float priorX = line.X[index - 1], priorY = line.Y[index - 1];
                    float thisX = line.X[index], thisY = line.Y[index];

                    switch (mode)
                    {
                        case StepMode.After:
                            Add(thisX, priorY); break;

                        case StepMode.Before:
                            Add(priorX, thisY); break;

                        case StepMode.Middle:
                            float middle = (priorX + thisX) / 2;
                            Add(middle, priorY); Add(middle, thisY); break;
                    }
                }
                else if (index > 0)
                {
                    // The break is the output index this vertex is about to take. So the output
                    // breaks ascend and fall on the same vertices as the input's.
                    breaks.Add(x.Count);
                }

                Add(line.X[index], line.Y[index]);
            }

            // The tail point joins the last vertex and adds no break. An empty line gets no tail
            // point.
            if (endX is float end && line.Count > 0)
                Add(end, line.Y[^1]);

            return new LinePoints(x.ToArray(), y.ToArray(), breaks.ToArray());

            void Add(float px, float py)
            {
                x.Add(px);
                y.Add(py);
            }
        }

        /// <summary>
        /// Two lines out of one, taken on either side of a height. A joined segment that
        /// crosses the height is cut there, so the sides meet on it; pieces of zero length
        /// are dropped. A vertex with no join on either side stays a lone point.
        /// </summary>
        public static (LinePoints Above, LinePoints Below) SplitAtY(LinePoints line, float y)
        {
            // A vertex goes to below when its Y is greater than the height, and to above
            // otherwise, including when it lies exactly on the height.
            Stretches below = new(), above = new();

            for (int index = 0; index < line.Count; index++)
            {
                // Each segment is handled at its later vertex. So a vertex that starts a piece
                // emits something itself only when nothing joins it on either side.
                bool before = line.JoinsPrevious(index);
                bool after = index + 1 < line.Count && line.JoinsPrevious(index + 1);

                if (!before)
                {
                    if (!after)
                        ((line.Y[index] > y ? below : above)).Point(line.X[index], line.Y[index]);
                    continue;
                }

                float priorX = line.X[index - 1], priorY = line.Y[index - 1];
                float thisX = line.X[index], thisY = line.Y[index];
                bool priorBelow = priorY > y, thisBelow = thisY > y;

                // Both ends are on one side, so the whole segment goes there. It starts a new
                // stretch when the prior vertex began its piece.
                if (priorBelow == thisBelow)
                {
                    (priorBelow ? below : above).Segment(
                        priorX, priorY, thisX, thisY, startsStretch: !line.JoinsPrevious(index - 1));
                    continue;
                }

                // The ends are on opposite sides, so thisY differs from priorY and the division is
                // defined. With prior (0,10), this (10,30) and height 20, the crossing is at x 5:
                // above gets (0,10)-(5,20) and below gets (5,20)-(10,30). A prior vertex exactly
                // on the height yields a zero-length first half, which Segment drops.
                float crossingX = priorX + (y - priorY) / (thisY - priorY) * (thisX - priorX);

                (priorBelow ? below : above).Segment(
                    priorX, priorY, crossingX, y, startsStretch: !line.JoinsPrevious(index - 1));
                (thisBelow ? below : above).Segment(
                    crossingX, y, thisX, thisY, startsStretch: false);
            }

            return (above.Build(), below.Build());
        }

        /// <summary>A <see cref="SplitAtY"/> side being built: segments, start first, with joins and gaps.</summary>
        private sealed class Stretches
        {
            /// <summary>
            /// Parallel coordinate lists plus break indexes, in the same shape LinePoints takes.
            /// </summary>
            private readonly List<float> _x = [], _y = [];
            private readonly List<int> _breaks = [];

            /// <summary>
            /// One span's ends, dropped when both are the same point. The span starts a new
            /// stretch unless it continues from the last point added.
            /// </summary>
            public void Segment(float x1, float y1, float x2, float y2, bool startsStretch)
            {
                // Zero-length spans add nothing, such as a cut that falls exactly on a vertex.
                if (x1 == x2 && y1 == y2)
                    return;

                int count = _x.Count;
                // The start point is reused only when it equals the last point added and the
                // caller did not ask for a new stretch. Otherwise the start opens a new piece,
                // with a break at its index unless the lists were empty.
                if (count == 0 || startsStretch || _x[count - 1] != x1 || _y[count - 1] != y1)
                {
                    if (count > 0) _breaks.Add(count);
                    _x.Add(x1); _y.Add(y1);
                }

                _x.Add(x2); _y.Add(y2);
            }

            /// <summary>A sample alone on its side (no kept join around it) still draws.</summary>
            public void Point(float x, float y)
            {
                // A lone point always opens its own piece, so it is never joined to what came
                // before it.
                if (_x.Count > 0) _breaks.Add(_x.Count);
                _x.Add(x); _y.Add(y);
            }

            public LinePoints Build() => new(_x.ToArray(), _y.ToArray(), _breaks.ToArray());
        }
    }
}
