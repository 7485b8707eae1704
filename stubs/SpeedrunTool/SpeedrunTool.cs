/*
 * Stand-in for the SpeedrunTool mod, written from what the tracker's SpeedrunToolMembers and
 * SpeedrunToolAdapter read and call: the module, its settings (room timer NextRoom, 3 rooms), the
 * room timer, the end point, popups, and the SaveLoad and RoomTimer interop exports. Keys: F1
 * saves a state (remembers the room), F2 loads it (back to that room, the timer restarts from 0),
 * F3 clears it. The timer adds each frame's game time; entering a new room adds a split; once
 * NumberOfRooms splits are in, the timer is completed.
 */
using Celeste.Mod.SpeedrunTool.Message;
using Celeste.Mod.SpeedrunTool.RoomTimer;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using MonoMod.ModInterop;

namespace Celeste.Mod.SpeedrunTool
{
    public sealed class SpeedrunToolModule : EverestModule
    {
        public SpeedrunToolModule()
        {
            Metadata = new EverestModuleMetadata { Name = "SpeedrunTool", Version = new Version(3, 24, 0) };
        }

        public override void Load() => Everest.Events.Level.OnAfterUpdate += AfterLevelUpdate;

        public override void Unload() => Everest.Events.Level.OnAfterUpdate -= AfterLevelUpdate;

        private static void AfterLevelUpdate(Level level)
        {
            var keys = MInput.Keyboard;
            if (keys.Pressed(Keys.F1))
                StateManager.SaveState(level);
            else if (keys.Pressed(Keys.F2))
                StateManager.LoadState(level);
            else if (keys.Pressed(Keys.F3))
                StateManager.ClearState();
            RoomTimerManager.UpdateTimerState(false);
        }
    }

    public sealed class SpeedrunToolSettings
    {
        public static SpeedrunToolSettings Instance { get; } = new();
        public RoomTimerType RoomTimerType { get; set; } = RoomTimerType.NextRoom;
        public int NumberOfRooms { get; set; } = 3;
    }

    /// <summary>The one save state slot: the room it was saved in, and the registered actions.</summary>
    internal static class StateManager
    {
        /// <summary>
        /// PreCloneEntities is stored but never called in this stub, which clones no entities;
        /// SpeedrunTool calls it before it clones the level.
        /// </summary>
        internal sealed record SaveLoadAction(
            Action<Dictionary<Type, Dictionary<string, object>>, Level> SaveState,
            Action<Dictionary<Type, Dictionary<string, object>>, Level> LoadState,
            Action ClearState,
            Action<Level> BeforeSaveState,
            Action<Level> BeforeLoadState,
            Action PreCloneEntities);

        internal static readonly List<SaveLoadAction> Actions = new();
        private static string _savedRoom;
        private static Dictionary<Type, Dictionary<string, object>> _saved = new();

        internal static void SaveState(Level level)
        {
            foreach (var action in Actions.ToArray())
                action.BeforeSaveState?.Invoke(level);
            _savedRoom = level.Session.Level;
            _saved = new Dictionary<Type, Dictionary<string, object>>();
            foreach (var action in Actions.ToArray())
                action.SaveState?.Invoke(_saved, level);
            PopupMessageUtils.Show($"Saved state in {_savedRoom}", null);
        }

        internal static void LoadState(Level level)
        {
            if (_savedRoom == null)
            {
                PopupMessageUtils.Show("No saved state", null);
                return;
            }
            foreach (var action in Actions.ToArray())
                action.BeforeLoadState?.Invoke(level);
            // Unlike SpeedrunTool, which restores a saved copy of the whole level, this stub only
            // puts the session's room name back and restarts the timer; anything else comes back
            // only through the registered LoadState actions.
            level.Session.Level = _savedRoom;
            Logger.Log(LogLevel.Info, "SpeedrunTool", $"Loaded state: back in {_savedRoom}");
            RoomTimerManager.Restart(_savedRoom);
            foreach (var action in Actions.ToArray())
                action.LoadState?.Invoke(_saved, level);
        }

        internal static void ClearState()
        {
            _savedRoom = null;
            foreach (var action in Actions.ToArray())
                action.ClearState?.Invoke();
            PopupMessageUtils.Show("Cleared state", null);
        }
    }

    [ModExportName("SpeedrunTool.SaveLoad")]
    public static class SaveLoadExports
    {
        public static object RegisterSaveLoadAction(
            Action<Dictionary<Type, Dictionary<string, object>>, Level> saveState,
            Action<Dictionary<Type, Dictionary<string, object>>, Level> loadState,
            Action clearState,
            Action<Level> beforeSaveState,
            Action<Level> beforeLoadState,
            Action preCloneEntities)
        {
            var action = new StateManager.SaveLoadAction(saveState, loadState, clearState, beforeSaveState, beforeLoadState, preCloneEntities);
            StateManager.Actions.Add(action);
            return action;
        }

        public static void Unregister(object action) => StateManager.Actions.Remove((StateManager.SaveLoadAction)action);

        public static string GetSlotName() => "Default Slot";
    }

    [ModExportName("SpeedrunTool.RoomTimer")]
    public static class RoomTimerExports
    {
        public static long GetRoomTime() => RoomTimerManager.Data.Time;

        public static bool RoomTimerIsCompleted() => RoomTimerManager.Data.IsCompleted;
    }
}

namespace Celeste.Mod.SpeedrunTool.RoomTimer
{
    public enum RoomTimerType
    {
        Off,
        NextRoom,
        CurrentRoom
    }

    public sealed class RoomTimerData
    {
        /// <summary>Game time since the timer (re)started, in ticks; it stops when completed.</summary>
        public long Time { get; internal set; }

        /// <summary>The timer's value at each split, keyed by the split's number and the room left.</summary>
        public Dictionary<string, long> ThisRunTimes { get; } = new();

        public bool IsCompleted { get; internal set; }
        internal string Room;
    }

    public static class RoomTimerManager
    {
        private static RoomTimerData CurrentRoomTimerData = new();

        internal static RoomTimerData Data => CurrentRoomTimerData;

        private static readonly System.Reflection.MethodInfo UpdateTimerStateMethod =
            typeof(RoomTimerManager).GetMethod(nameof(UpdateTimerState), [typeof(bool)])!;

        internal static void Restart(string room) => CurrentRoomTimerData = new RoomTimerData { Room = room };

        /// <summary>Runs once per level update.</summary>
        public static void UpdateTimerState(bool endPoint) =>
            MonoMod.RuntimeDetour.Detours.Run(UpdateTimerStateMethod, args => { Update((bool)args[0]); return null; }, endPoint);

        /// <summary>
        /// The endPoint argument is unused here, while SpeedrunTool's timer uses it to stop at its
        /// end point.
        /// </summary>
        private static void Update(bool endPoint)
        {
            var data = CurrentRoomTimerData;
            // Only Off is checked, so CurrentRoom counts exactly like NextRoom in this stub,
            // whereas SpeedrunTool times the two types differently.
            if (Engine.Scene is not Level level || data.IsCompleted || SpeedrunToolSettings.Instance.RoomTimerType == RoomTimerType.Off)
                return;
            data.Room ??= level.Session.Level;
            if (!level.Paused)
                data.Time += TimeSpan.FromSeconds(Engine.DeltaTime).Ticks;
            if (level.Session.Level != data.Room)
            {
                data.ThisRunTimes[$"{data.ThisRunTimes.Count + 1}: {data.Room}"] = data.Time;
                data.Room = level.Session.Level;
                data.IsCompleted = data.ThisRunTimes.Count >= SpeedrunToolSettings.Instance.NumberOfRooms;
            }
        }

        /// <summary>Writes the run's room times to SpeedrunTool/RoomTimes-*.csv in the working folder.</summary>
        public static void CmdExportRoomTimes()
        {
            Directory.CreateDirectory("SpeedrunTool");
            var path = Path.Combine("SpeedrunTool", $"RoomTimes-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
            long previous = 0;
            var lines = new List<string> { "Room,Room Time,Total" };
            foreach (var (room, time) in CurrentRoomTimerData.ThisRunTimes)
            {
                lines.Add($"{room},{TimeSpan.FromTicks(time - previous):m\\:ss\\.fff},{TimeSpan.FromTicks(time):m\\:ss\\.fff}");
                previous = time;
            }
            File.WriteAllLines(path, lines);
            PopupMessageUtils.Show($"Exported room times to {Path.GetFullPath(path)}", null);
        }
    }

    public static class EndPoint
    {
        /// <summary>
        /// Nothing in this stub sets these, so both stay false and no end point ever exists,
        /// whereas SpeedrunTool sets them from the end points a player places.
        /// </summary>
        public static bool IsExist { get; internal set; }
        public static bool IsReachedRoomIdEndPoint { get; internal set; }
    }
}

namespace Celeste.Mod.SpeedrunTool.Message
{
    public static class PopupMessageUtils
    {
        /// <summary>Shows the message on the HUD for two seconds, under any still showing, and logs it.</summary>
        public static void Show(string message, string dialogId)
        {
            Logger.Log(LogLevel.Info, "SpeedrunTool", $"Popup: {message}");
            Engine.Scene?.Add(new Popup(message));
        }

        private sealed class Popup : Entity
        {
            private readonly string _message;
            private float _left = 2f;

            public Popup(string message)
            {
                _message = message;
                Tag = Tags.HUD | Tags.Global | Tags.PauseUpdate;
                Depth = -2_000_000;
            }

            public override void Update()
            {
                base.Update();
                _left -= Engine.RawDeltaTime;
                if (_left <= 0f)
                    RemoveSelf();
            }

            public override void Render()
            {
                var size = ActiveFont.Measure(_message) * 0.6f;
                // A popup shown while others still show goes under them.
                var top = 20 + Scene.Entities.OfType<Popup>().TakeWhile(p => p != this).Count() * (size.Y + 30);
                Draw.Rect(960 - size.X / 2 - 20, top, size.X + 40, size.Y + 20, Color.Black * 0.8f);
                ActiveFont.Draw(_message, new Vector2(960, top + 10), new Vector2(0.5f, 0f), Vector2.One * 0.6f, Color.White);
            }
        }
    }
}
