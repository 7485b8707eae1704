/*
 * Treats durations in TimeSpan ticks as an IValueKind: it compares them, interpolates between
 * them, rounds them to frames, chooses ruler marks and writes labels. Ticks walks Steps in
 * ascending order and keeps the first step with few enough multiples inside the extent. It then
 * writes every label in one unit picked from the extent. Times prints only minus signs, while
 * Deltas also prints '+'.
 */
using System;
using System.Collections.Generic;

namespace Celeste.Mod.CelesteCharts
{
    /// <summary>
    /// Durations in TimeSpan ticks.
    /// </summary>
    /// <remarks>
    /// Celeste runs at a fixed timestep, so rulers first try steps of whole
    /// frames, and only past those the round steps of a clock.
    /// </remarks>
    internal sealed class Durations : IValueKind<long>
    {
        /// <summary>One Celeste frame, in TimeSpan ticks.</summary>
        public const long CelesteFrameTicks = 170000L;

        public static readonly Durations Times = new Durations();
        public static readonly Durations Deltas = new Durations(CelesteFrameTicks, signed: true);

        /// <summary>
        /// Multiples of whole frames, tried before anything else.
        /// </summary>
        private static readonly long[] FrameMultiples = { 1, 2, 5, 10, 20, 50, 100, 200, 500 };

        /// <summary>
        /// Clock-round steps, from ten seconds to a day.
        /// </summary>
        private static readonly long[] ClockSteps =
        {
            100000000L, 150000000L, 300000000L, 600000000L, 1200000000L, 3000000000L,
            6000000000L, 9000000000L, 18000000000L, 36000000000L, 72000000000L,
            108000000000L, 216000000000L, 432000000000L, 864000000000L,
        };

        private readonly long _frameTicks;
        private readonly bool _signed;

        public Durations(long frameTicks = CelesteFrameTicks, bool signed = false)
        {
            if (frameTicks <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(frameTicks), frameTicks, "a frame must last some time");
            }

            _frameTicks = frameTicks;
            _signed = signed;
        }

        public long FrameTicks
        {
            get { return _frameTicks; }
        }

        public int Compare(long a, long b)
        {
            return a.CompareTo(b);
        }

        public double Fraction(long value, long min, long max)
        {
            return max == min ? 0.5 : Difference(value, min) / Difference(max, min);
        }

        // exact where the subtraction fits, in doubles where it would overflow
        private static double Difference(long a, long b)
        {
            long difference = unchecked(a - b);
            // Subtraction overflows only when a and b differ in sign and the wrapped result
            // differs in sign from a, which makes both XORs and their AND negative. long.MaxValue
            // - (-1), for instance, wraps to long.MinValue and is redone in doubles.
            return ((a ^ b) & (a ^ difference)) >= 0 ? difference : (double)a - b;
        }

        private static long Magnitude(long value)
        {
            // Math.Abs throws for long.MinValue, which has no positive counterpart.
            return value == long.MinValue ? long.MaxValue : Math.Abs(value);
        }

        public long Between(long min, long max, double fraction)
        {
            // Worked in doubles so that max - min cannot overflow, at the cost of exactness past
            // 2^53 ticks.
            double value = min + fraction * ((double)max - min);

            // values past the ends of long saturate rather than wrap
            if (value >= long.MaxValue)
            {
                return long.MaxValue;
            }
            if (value <= long.MinValue)
            {
                return long.MinValue;
            }

            return (long)Math.Round(value);
        }

        /// <summary>Rounds to the nearest whole frame; half a frame rounds
        /// away from zero.</summary>
        public long NearestFrame(long ticks)
        {
            long frames = ticks / _frameTicks;
            long remainder = ticks % _frameTicks;

            // Division truncates toward zero and the remainder takes the sign of ticks, so
            // rounding is alike on both sides. Comparing |r| with frame - |r| avoids doubling r.
            // 255000 ticks, a frame and a half, becomes 340000, and -255000 becomes -340000.
            if (Magnitude(remainder) >= _frameTicks - Magnitude(remainder))
            {
                frames += ticks < 0 ? -1 : 1;
            }

            // bound the multiplication so that it cannot overflow
            long span = long.MaxValue / _frameTicks;
            return Math.Clamp(frames, -span, span) * _frameTicks;
        }

        public IReadOnlyList<Tick<long>> Ticks(long min, long max, int maxTicks)
        {
            List<Tick<long>> ticks = new List<Tick<long>>();
            if (maxTicks < 1)
            {
                return ticks;
            }

            if (min > max)
            {
                (min, max) = (max, min);
            }

            // a zero extent gets the one tick it has
            if (min == max)
            {
                ticks.Add(new Tick<long>(min, Format(min)));
                return ticks;
            }

            foreach (long step in Steps())
            {
                // For 0 to 1000000 ticks with maxTicks 4, one-frame steps give multiples 0 to 5,
                // which is too many. Two-frame steps give 0 to 2: ticks at 0, 340000 and 680000,
                // written 0.000, 0.034 and 0.068.
                long first = CeilDiv(min, step);
                long last = FloorDiv(max, step);
                long count = last - first + 1;

                if (count <= maxTicks)
                {
                    // no multiple of the step falls inside the extent
                    if (last < first)
                    {
                        // Happens when the whole extent lies between two multiples of a frame; its
                        // one tick goes at min.
                        ticks.Add(new Tick<long>(min, Format(min)));
                    }
                    else
                    {
                        // only steps that are not whole seconds show milliseconds
                        bool frameGrid = step % TimeSpan.TicksPerSecond != 0;

                        // Units come from the larger end tick, so a ruler from -30 s to +90 s
                        // writes every label as minutes and seconds.
                        Form form = FormOf(Math.Max(Magnitude(first * step), Magnitude(last * step)));

                        for (long k = first; k <= last; k++)
                        {
                            long value = k * step;
                            ticks.Add(new Tick<long>(value, Write(value, form, frameGrid)));
                        }
                    }

                    break;
                }
            }

            // Reached only when even a day's step gives more than maxTicks ticks; the ruler then
            // carries its two ends, or only min when one tick is allowed.
            if (ticks.Count == 0)
            {
                ticks.Add(new Tick<long>(min, Format(min)));
                if (maxTicks > 1)
                {
                    ticks.Add(new Tick<long>(max, Format(max)));
                }
            }

            return ticks;
        }

        public string Format(long value)
        {
            return Write(value, FormOf(Magnitude(value)), milliseconds: true);
        }

        /// <summary>The units are picked for the extent rather than for each
        /// tick, so that a ruler does not mix readings.</summary>
        private static Form FormOf(long magnitude)
        {
            if (magnitude < TimeSpan.TicksPerHour)
            {
                return magnitude < TimeSpan.TicksPerMinute ? Form.Seconds : Form.Minutes;
            }
            return Form.Hours;
        }

        private string Write(long value, Form form, bool milliseconds)
        {
            TimeSpan span = TimeSpan.FromTicks(Magnitude(value));
            // So 10 seconds on a clock-step ruler reads 0:10, while Format writes it 10.000.
            if (!milliseconds && form == Form.Seconds)
            {
                form = Form.Minutes;
            }

            // Whole minutes and hours come from TotalMinutes and TotalHours, so 25 hours reads
            // 25:00:00 rather than wrapping at a day.
            string digits = form switch
            {
                Form.Minutes => $"{(long)span.TotalMinutes}:{span.Seconds:D2}",
                Form.Hours => $"{(long)span.TotalHours}:{span.Minutes:D2}:{span.Seconds:D2}",
                _ => $"{(long)span.TotalSeconds}",
            };

            if (milliseconds)
            {
                digits += $".{span.Milliseconds:D3}";
            }

            return Sign(value) + digits;
        }

        private string Sign(long value)
        {
            if (value < 0)
            {
                return "-";
            }
            return _signed && value > 0 ? "+" : "";
        }

        /// <summary>
        /// Every frame multiple, then the clock steps longer than the
        /// largest of them.
        /// </summary>
        private IEnumerable<long> Steps()
        {
            foreach (long multiple in FrameMultiples)
            {
                yield return multiple * _frameTicks;
            }

            // With the default frame the largest frame step is 500 * 170000 = 85000000 ticks, so
            // every clock step is used.
            long lastFrameStep = FrameMultiples[FrameMultiples.Length - 1] * _frameTicks;
            foreach (long step in ClockSteps)
            {
                if (step > lastFrameStep)
                {
                    yield return step;
                }
            }
        }

        private static long FloorDiv(long a, long b)
        {
            long quotient = a / b;
            // C# division truncates toward zero, so a negative quotient with a remainder is one
            // too high: FloorDiv(-5, 2) is -3, not -2.
            return unchecked(a % b != 0 && (a < 0) != (b < 0) ? quotient - 1 : quotient);
        }

        private static long CeilDiv(long a, long b)
        {
            long quotient = a / b;
            // Likewise the quotient is one too low when the signs agree and there is a remainder:
            // CeilDiv(5, 2) is 3.
            return unchecked(a % b != 0 && (a < 0) == (b < 0) ? quotient + 1 : quotient);
        }

        private enum Form
        {
            Seconds,
            Minutes,
            Hours,
        }
    }
}
