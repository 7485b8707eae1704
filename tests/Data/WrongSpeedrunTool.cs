// A SpeedrunTool whose members differ from the ones the adapter binds to, for FindMissing.
namespace Celeste.Mod.SpeedrunTool
{
    internal sealed class SpeedrunToolSettings
    {
        public RoomTimer.RoomTimerType RoomTimerType { get; set; }
        public long NumberOfRooms { get; set; }
    }
}

namespace Celeste.Mod.SpeedrunTool.RoomTimer
{
    internal enum RoomTimerType { Off, NextRoom, CurrentRoom, Extra }

    public static class RoomTimerManager
    {
        public static bool UpdateTimerState(bool endPoint) => endPoint;
        public static void CmdExportRoomTimes() { }
    }
}

namespace Celeste.Mod.SpeedrunTool.Message
{
    public static class PopupMessageUtils
    {
        public static void Show(string message, string dialogId) { }
    }
}
