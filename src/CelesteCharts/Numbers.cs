/*
 * Maps doubles onto a linear axis and back, picks tick positions, and formats values for display.
 * The constructor checks the step mantissas and the decimal count, then builds one format string
 * that Format uses. Ticks begins one decade below range divided by maxTicks and tries each
 * mantissa times ten to that power, smallest first, moving up a decade until a step yields at most
 * maxTicks ticks. Each tick is rounded to its step's own decimals, clamped into the range and
 * labelled with exactly those decimals, whatever the display precision.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Celeste.Mod.CelesteCharts;

/// <summary>Value operations for a linear number axis.</summary>
internal sealed class Numbers : IValueKind<double> {
    /// <summary>
    /// Beyond 2^53 a double cannot hold every integer, so first + i in Ticks could stop advancing.
    /// </summary>
    private const double ExactIntegerLimit = 9007199254740992.0;
    private static readonly double[] DefaultMantissas = new[] { 1.0, 2.0, 5.0 };
    private readonly bool _integersOnly;
    private readonly string _suffix;
    private readonly double[] _mantissas;
    private readonly string _format;

    /// <summary>Values plus an optional fixed suffix, e.g. Numbers.Percent for "%".</summary>
    public Numbers(bool integersOnly = false, string suffix = "", double[] mantissas = null, int decimals = 3) {
        if (decimals is < 0 or > 15)
            throw new ArgumentOutOfRangeException(nameof(decimals), decimals, "decimals must be in [0, 15]");
        _integersOnly = integersOnly;
        _suffix = suffix;
        // Decimals 3 gives "0.###", which drops trailing zeros, so 1.5 prints as "1.5" rather than
        // "1.500".
        _format = integersOnly || decimals == 0 ? "0" : "0." + new string('#', decimals);
        _mantissas = mantissas ?? DefaultMantissas;
        foreach (double mantissa in _mantissas)
            if (mantissa is < 1 or >= 10)
                throw new ArgumentOutOfRangeException(nameof(mantissas), mantissa, "each mantissa must be in [1, 10)");
        // The ascending order matters because Ticks returns at the first mantissa that fits, so
        // within one decade the smallest step is tried first.
        for (int i = 1; i < _mantissas.Length; i++)
            if (_mantissas[i] <= _mantissas[i - 1])
                throw new ArgumentException("mantissas must ascend", nameof(mantissas));
    }

    /// <summary>Same behaviour, printed with a different precision.</summary>
    public Numbers WithDecimals(int decimals) => new(_integersOnly, _suffix, _mantissas, decimals);

    public int Compare(double a, double b) => a.CompareTo(b);

    public double Fraction(double value, double min, double max) {
        if (max != min)
            return (value - min) / (max - min);
        // A zero-width range puts every value at the middle rather than dividing by zero.
        return 0.5;
    }

    public double Between(double min, double max, double fraction) => min + fraction * (max - min);

    public IReadOnlyList<Tick<double>> Ticks(double min, double max, int maxTicks) {
        var result = new List<Tick<double>>();
        if (maxTicks < 1 || !double.IsFinite(min) || !double.IsFinite(max) || !double.IsFinite(max - min))
            return result;
        // Swap rather than return nothing when the range is reversed.
        if (min > max)
            (min, max) = (max, min);
        if (min == max) {
            result.Add(new Tick<double>(min, Format(min)));
            return result;
        }

        // Example: min 0, max 100, maxTicks 5 gives floor(log10 20) - 1 = 0, so 1, 2 and 5 give
        // too many ticks, then at exponent 1, 10 and 20 still do, and 50 gives 0, 50, 100.
        int exponent = (int)Math.Floor(Math.Log10((max - min) / maxTicks)) - 1;
        // An integer axis never uses a step below 1.
        if (_integersOnly && exponent < 0)
            exponent = 0;

        while (true) {
            foreach (double mantissa in _mantissas) {
                double step = mantissa * Math.Pow(10, exponent);
                // At exponent 0 the Percent mantissa 2.5 gives a step of 2.5, which an integer
                // axis skips.
                if (_integersOnly && step % 1 != 0)
                    continue;
                // The epsilon keeps a min sitting on a step boundary in despite float dust;
                // genuine values above its scale stay out by distances that are huge by comparison.
                double first = Math.Ceiling(min / step - 1e-9);
                double last = Math.Floor(max / step + 1e-9);
                // step underflows to 0 below ~1e-323; an infinite step is no better.
                if (step is 0 || !double.IsFinite(step) || Math.Abs(first) >= ExactIntegerLimit || Math.Abs(last) >= ExactIntegerLimit) {
                    result.Clear();
                    result.Add(new Tick<double>(min, Format(min)));
                    return result;
                }
                // This counts the multiples of step inside [min, max], both ends included.
                double count = last - first + 1;
                if (count > maxTicks)
                    continue;
                // Lost between two ticks, otherwise.
                if (count < 1) {
                    result.Clear();
                    result.Add(new Tick<double>(min, Format(min)));
                    return result;
                }

                // Example: mantissa 2.5 with exponent -1 is the step 0.25, and Decimals gives 1 -
                // (-1) = 2.
                int decimals = Decimals(mantissa, exponent);
                for (long i = 0; i < count; i++) {
                    double value = (first + i) * step;
                    // Rounding to the step's decimals turns products like 3 * 0.1 =
                    // 0.30000000000000004 into 0.3.
                    value = (decimals <= 15 ? Math.Round(value, decimals) : value) + 0; // +0 normalises -0
                    // The epsilon in first and last can admit a tick a hair outside the range, and
                    // the clamp pulls it back in.
                    value = Math.Clamp(value, min, max);
                    result.Add(new Tick<double>(value, Label(value, decimals)));
                }
                return result;
            }
            exponent++;
        }
    }

    /// <summary>
    /// Adding 0 turns -0 into 0, so "-0" never prints.
    /// </summary>
    public string Format(double value)
        => ((_integersOnly ? Math.Round(value) : value) + 0).ToString(_format, CultureInfo.InvariantCulture) + _suffix;

    /// <summary>How many decimals a mantissa/exponent pair shows: 0.2 is 2e-1, 500 is 5e2, -0.25 is 25e-3.</summary>
    private static int Decimals(double mantissa, int exponent) {
        int d = 0;
        // This counts the mantissa's fractional digits, up to 15: 2.5 needs one multiplication by
        // 10.
        for (double value = mantissa; value % 1 != 0 && d < 15; d++)
            value *= 10;
        // Positive exponents absorb those digits, and the result never goes below zero: 5e2 gives
        // 0 - 2, which becomes 0.
        return Math.Max(0, d - exponent);
    }

    /// <summary>Fixed decimals rather than Format(): the step's own decimals can exceed the
    /// display's, and the ticks are what the display must name exactly.</summary>
    private string Label(double value, int decimals) => value.ToString("F" + decimals, CultureInfo.InvariantCulture) + _suffix;

    public static readonly Numbers Plain = new(integersOnly: false, decimals: 3);
    public static readonly Numbers Integers = new(integersOnly: true, decimals: 3);
    /// <summary>
    /// Adding 2.5 makes steps such as 25% available.
    /// </summary>
    public static readonly Numbers Percent = new(integersOnly: false, suffix: "%", mantissas: new[] { 1.0, 2.0, 2.5, 5.0 }, decimals: 3);
}
