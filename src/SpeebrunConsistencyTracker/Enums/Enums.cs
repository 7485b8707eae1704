/*
 * Option enums for colours, export target, chart kind, metric output, percentile, stat text
 * layout, trajectory baseline and wall scale.
 */
using System;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Enums;

public enum ColorChoice
{
    Cyan,
    Orange,
    Blue,
    Gold,
    Purple,
    Green,
    Turquoise,
    Coral,
    Indigo,
    Pink,
    LightGreen,
    Yellow,
    MadelineRed,
    BadelinePurple
}

public enum ExportChoice
{
    Clipboard,
    File,
    Sheet
}

public enum GraphType
{
    Scatter,
    RoomHistogram,
    SegmentHistogram,
    DnfPercent,
    ProblemRooms,
    TimeLoss,
    RunTrajectory,
    BoxPlot,
    HistogramWall
}

/// <summary>
/// Marked as flags, so Overlay | Export combines to 3, a value with both bits set.
/// </summary>
[Flags]
public enum MetricOutput
{
    Off = 0,
    Overlay = 1,
    Export = 2
}

/// <summary>
/// Its values 0 to 3 line up with MetricOutput, since Both is 3, the same as Overlay | Export, so a
/// cast between them keeps the meaning.
/// </summary>
public enum MetricOutputChoice
{
    Off,
    Overlay,
    Export,
    Both
}

public enum PercentileChoice
{
    P10,
    P20,
    P30,
    P40,
    P60,
    P70,
    P80,
    P90
}

public enum StatTextOrientation
{
    Horizontal,
    Vertical
}

public enum StatTextPosition
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}

public enum TrajectoryBaseline
{
    Average,
    BestRun,
    SumOfBest
}

public enum WallScale
{
    Absolute,
    Relative,
    Fit
}
