/*
 * Lays out a column of side labels beside a ruler. Place drops labels outside the span, merges
 * repeats, sorts the rest by wanted position and hands those positions to Spread. Spread moves the
 * positions apart by at least the spacing, keeping them as near as it can to where they were
 * wanted, and then clamps them between the edges.
 */
using System;
using System.Collections.Generic;

namespace Celeste.Mod.CelesteCharts
{
    /// <summary>
    /// One line of a side column: where on the ruler it belongs, the text to
    /// print, and the colour of the marker it refers to.
    /// </summary>
    internal readonly record struct SideLabel(
        float At, string Text, Rgba Colour, bool Hidden = false);

    /// <summary>
    /// A placed label: the text to print, and the marker colours it refers
    /// to. Labels with the same text at the same place are merged, keeping
    /// one colour for each of them.
    /// </summary>
    internal sealed record PlacedSideLabel(
        float At, string Text, Rgba[] Colours, bool Hidden);

    /// <summary>
    /// Side labels are only readable opposite the ruler they refer to.
    /// </summary>
    internal static class LabelColumn
    {
        public static PlacedSideLabel[] Place(
            IReadOnlyList<SideLabel> labels, float spacing, float top, float bottom, float margin = 0f)
        {
            // one line each; labels with the same text within a pixel of one
            // another collapse onto one line and keep a colour apiece
            List<(float At, string Text, List<Rgba> Colours, bool Hidden)> collapsed = new List<(float, string, List<Rgba>, bool)>();

            foreach (SideLabel label in labels)
            {
                if (label.At < top - margin || label.At > bottom + margin)
                {
                    continue;
                }

                // A label is matched against the position its line first took, not the latest
                // label merged into it. So same-text labels at 0, 1 and 2 make two lines: 1 joins
                // 0, while 2 is two pixels from 0.
                int existing = collapsed.FindIndex(l => l.Text == label.Text && Math.Abs(l.At - label.At) <= 1);
                if (existing < 0)
                {
                    collapsed.Add((label.At, label.Text, new List<Rgba> { label.Colour }, label.Hidden));
                }
                else
                {
                    // The colour list is a reference and grows in place, but the tuple is a value,
                    // so Hidden is copied out, changed and written back; a merged line stays
                    // hidden only while all its labels are.
                    collapsed[existing].Colours.Add(label.Colour);

                    (float At, string Text, List<Rgba> Colours, bool Hidden) merged = collapsed[existing];
                    merged.Hidden &= label.Hidden;
                    collapsed[existing] = merged;
                }
            }

            List<(float At, string Text, List<Rgba> Colours, bool Hidden)> ordered = new List<(float, string, List<Rgba>, bool)>(collapsed);
            // An insertion sort is stable, so lines at the same position keep their arrival order.
            for (int i = 1; i < ordered.Count; i++)
            {
                for (int j = i; j > 0 && ordered[j].At < ordered[j - 1].At; j--)
                {
                    (ordered[j], ordered[j - 1]) = (ordered[j - 1], ordered[j]);
                }
            }

            float[] ticks = Spread(ordered.ConvertAll(l => l.At), spacing, Math.Min(top, bottom), Math.Max(top, bottom));

            PlacedSideLabel[] placed = new PlacedSideLabel[ordered.Count];
            for (int i = 0; i < placed.Length; i++)
            {
                placed[i] = new PlacedSideLabel(ticks[i], ordered[i].Text, ordered[i].Colours.ToArray(), ordered[i].Hidden);
            }

            return placed;
        }

        /// <summary>
        /// Nudges ticks, wanted where their marks are, into order with spacing
        /// between them. Ticks pressed into one another form a run centred on
        /// the mean of where they were wanted; ticks left clear of one another
        /// stay exactly where they were wanted. Finally every tick is kept
        /// within low and high, leaving room for those on either side of it.
        /// </summary>
        public static float[] Spread(IReadOnlyList<float> wanted, float spacing, float low, float high)
        {
            int n = wanted.Count;

            float[] placed = new float[n];
            if (n == 0)
            {
                return placed;
            }

            // Each run is a stretch of consecutive ticks: its first index, how many it holds and
            // the sum of their wanted positions. Wanted positions must be ascending, as Place
            // supplies them.
            List<(int First, int Count, double Sum)> runs = new List<(int, int, double)>();

            for (int i = 0; i < n; i++)
            {
                runs.Add((i, 1, wanted[i]));

                // while a run is pressed against the one before it, the two
                // merge into one
                while (runs.Count > 1)
                {
                    (int First, int Count, double Sum) upper = runs[runs.Count - 1];
                    (int First, int Count, double Sum) lower = runs[runs.Count - 2];

                    // A run is clear when its first tick is at least spacing past the lower run's
                    // last tick; otherwise the two merge, and the wider run may now press on the
                    // run below. With spacing 10, wanted 10 and 12 merge around their mean 11 and
                    // sit at 6 and 16.
                    if (Least(upper, spacing) >= Least(lower, spacing) + lower.Count * spacing)
                    {
                        break;
                    }

                    runs.RemoveAt(runs.Count - 1);
                    runs[runs.Count - 1] = (lower.First, lower.Count + upper.Count, lower.Sum + upper.Sum);
                }
            }

            foreach ((int First, int Count, double Sum) run in runs)
            {
                for (int k = 0; k < run.Count; k++)
                {
                    placed[run.First + k] = Least(run, spacing) + k * spacing;
                }
            }

            // pull back whatever stayed past an edge, the last tick first,
            // then lift whatever fell below the other
            for (int i = n - 1; i >= 0; i--)
            {
                placed[i] = Math.Min(placed[i], high - (n - 1 - i) * spacing);
            }

            // This pass runs last, so when the ticks need more room than high - low the low edge
            // wins: three ticks spaced 10 between 0 and 15 end at 0, 10 and 20.
            for (int i = 0; i < n; i++)
            {
                placed[i] = Math.Max(placed[i], low + i * spacing);
            }

            return placed;
        }

        /// <summary>
        /// The first position of a run centred on its mean: three ticks wanted around 10 with
        /// spacing 4 start at 10 - 4 = 6 and sit at 6, 10 and 14.
        /// </summary>
        private static float Least((int First, int Count, double Sum) run, float spacing)
        {
            return (float)(run.Sum / run.Count - (run.Count - 1) * spacing / 2d);
        }
    }
}
