/*
 * Builds and parses pin keys of the form "seg:<attempt>" and "room:<attempt>:<visibleRoom>". A
 * parse fails on null, a wrong prefix or a part that is not an integer, and then reports false.
 */
namespace Celeste.Mod.SpeebrunConsistencyTracker.Entities;

/// <summary>
/// Builds and parses the keys of pinned segments and pinned rooms.
/// </summary>
public static class PinKey
{
    private const string SegPrefix = "seg:";
    private const string RoomPrefix = "room:";

    public static string ForSegment(int attemptIndex) => $"{SegPrefix}{attemptIndex}";

    /// <summary>Key of one room's details, with <paramref name="visibleRoomIndex"/> among those the
    /// filters show in the attempt's timeline.</summary>
    public static string ForRoom(int attemptIndex, int visibleRoomIndex) =>
        $"{RoomPrefix}{attemptIndex}:{visibleRoomIndex}";

    public static bool TryParseSegment(string key, out int attemptIndex)
    {
        // The out value is 0 unless the parse succeeds. For example, "seg:12" gives 12, while
        // "seg:" and "seg:x" fail. int.TryParse accepts a sign, so "seg:-1" gives -1.
        attemptIndex = 0;
        return key is not null && key.StartsWith(SegPrefix) &&
               int.TryParse(key[SegPrefix.Length..], out attemptIndex);
    }

    public static bool TryParseRoom(string key, out int attemptIndex, out int visibleRoomIndex)
    {
        attemptIndex = 0;
        visibleRoomIndex = 0;
        if (key is null || !key.StartsWith(RoomPrefix))
        {
            return false;
        }
        // "room:4:2" splits into "room", "4" and "2"; an extra colon makes more than three parts,
        // and the parse fails.
        var parts = key.Split(':');
        return parts.Length == 3 &&
               int.TryParse(parts[1], out attemptIndex) &&
               int.TryParse(parts[2], out visibleRoomIndex);
    }
}
