/*
 * Shared vocabulary for the chart code: enums for histogram bins, box-plot parts, cursor shapes,
 * focus transitions, label fitting, mark kinds, pointer buttons, step modes, widget corners and
 * window hit zones, plus draw depths and two contracts, one mapping band indexes to pixel spans
 * and one mapping typed values to fractions, ticks and text.
 */
using System.Collections.Generic;

namespace Celeste.Mod.CelesteCharts;

internal enum BinShape
{
    Range = 0,
    Underflow = 1,
    Overflow = 2,
}

internal enum BoxPart
{
    None = 0,
    Low = 1,
    Q1 = 2,
    Median = 3,
    Q3 = 4,
    High = 5,
    Box = 6,
}

internal static class ChartDepth
{
    /// <summary>
    /// Cursor is the smallest of the three depths and Surface the largest, which fixes their
    /// relative order as Cursor, Control, Surface.
    /// </summary>
    public const int Surface = -900000;
    public const int Control = -900100;
    public const int Cursor = -1000000;
}

internal enum CursorShape
{
    Crosshair = 0,
    Arrow = 1,
    Move = 2,
    ResizeDiagonal = 3,
    ResizeHorizontal = 4,
    ResizeVertical = 5,
    ResizeDiagonalUp = 6,
}

internal interface IBandLayout
{
    int Count { get; }
    float BandStart(int index);
    float BarStart(int index);
    float Centre(int index);
    float WidthOf(int index);
    float BarWidthOf(int index);
    int IndexAt(float pixel);
}

/// <summary>
/// Generic over T so one chart can work with any value type, with Fraction and Between converting
/// between values and positions in a min..max range.
/// </summary>
internal interface IValueKind<T>
{
    int Compare(T a, T b);
    double Fraction(T value, T min, T max);
    T Between(T min, T max, double fraction);
    IReadOnlyList<Tick<T>> Ticks(T min, T max, int maxTicks);
    string Format(T value);
}

internal enum LabelFit
{
    Thin = 0,
    Shorten = 1,
    Stagger = 2,
}

internal enum PointerButton
{
    Left = 0,
    Right = 1,
    Middle = 2,
}

internal enum StepMode
{
    After = 0,
    Before = 1,
    Middle = 2,
}

internal enum WidgetAnchor
{
    TopLeft = 0,
    TopRight = 1,
    BottomLeft = 2,
    BottomRight = 3,
}

internal enum WindowZone
{
    None = 0,
    Body = 1,
    TitleBar = 2,
    Close = 3,
    Left = 4,
    Right = 5,
    Top = 6,
    Bottom = 7,
    TopLeft = 8,
    TopRight = 9,
    BottomLeft = 10,
    BottomRight = 11,
    Minimize = 12,
}
