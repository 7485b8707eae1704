/*
 * Gives each interactive chart element its own integer id, running from 41 to 61 with no gaps.
 */
namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

/// <summary>
/// Every value is distinct, so an id names exactly one element, and a new element needs a number
/// not already listed here.
/// </summary>
internal static class CaptureIds
{
    public const int ModeBar = 41;
    public const int Nav = 42;
    public const int Delete = 43;
    public const int RoomZoom = 44;
    public const int SegmentZoom = 45;
    public const int Tools = 46;
    public const int TargetDrag = 47;
    public const int Hint = 48;
    public const int WallScroll = 49;
    public const int WallBack = 50;
    public const int TrajectoryZoom = 51;
    public const int ClearPins = 52;
    public const int ResetZoom = 53;
    public const int HistogramFoot = 54;
    public const int ColumnScroll = 55;
    public const int TrajectoryFoot = 56;
    public const int TrajectoryWidget = 57;
    public const int WidgetButton = 58;
    public const int WidgetEdit = 59;
    public const int ThresholdFoot = 60;
    public const int WallFoot = 61;
}
