/*
 * The label a room index carries on charts and in exports: R1 for the first timed room, as the
 * session history's columns are headed.
 */
namespace Celeste.Mod.SpeebrunConsistencyTracker.Utility;

public static class RoomLabels
{
    public static string For(int room) => $"R{room + 1}";
}
