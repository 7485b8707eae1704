/*
 * The charts' colours, read from the colour settings' hex values each time Current is asked for:
 * the named colours, their fills at the chart opacity, and pale ahead/behind variants for a room
 * that goes against the run's overall direction.
 */
using Celeste.Mod.SpeebrunConsistencyTracker.Utility;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Charts;

internal sealed record ChartPalette(Color Room, Color Segment, Color Primary, Color Secondary, Color Best, Color Last,
    Color Sob, Color Target, Color Ahead, Color Behind, float Opacity)
{
    public static ChartPalette Current
    {
        get
        {
            SpeebrunConsistencyTrackerModuleSettings s = SpeebrunConsistencyTrackerModule.Settings;
            return new(Hex(s.RoomColorHex), Hex(s.SegmentColorHex), Hex(s.PrimaryChartColorHex),
                Hex(s.SecondaryChartColorHex), Hex(s.TrajectoryBestColorHex), Hex(s.TrajectoryLastColorHex),
                Hex(s.TrajectorySobColorHex), Hex(s.TargetColorHex), Hex(s.AheadColorHex), Hex(s.BehindColorHex),
                s.ChartOpacity / 100f);
        }
    }

    private static Color Hex(string hex) => ColorHelper.FromHex(hex, Color.White);

    public Color RoomFill => Room * Opacity;
    public Color SegmentFill => Segment * Opacity;
    public Color PrimaryFill => Primary * Opacity;
    public Color SecondaryFill => Secondary * Opacity;
    public Color AheadPale => AheadPaleOf(Ahead);
    public Color BehindPale => BehindPaleOf(Behind);

    /// <summary>Halfway to white, so a gain that goes against a losing run still reads as a gain.</summary>
    public static Color AheadPaleOf(Color ahead) => Color.Lerp(ahead, Color.White, 0.5f);

    public static Color BehindPaleOf(Color behind) => Color.Lerp(behind, Color.White, 0.5f);
}
