/*
 * Stand-in for Monocle's MInput: the keyboard and game pads, read once per update.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Monocle;

public static class MInput
{
    public static KeyboardData Keyboard { get; } = new();
    public static GamePadData[] GamePads { get; } = [new(PlayerIndex.One), new(PlayerIndex.Two), new(PlayerIndex.Three), new(PlayerIndex.Four)];
    public static bool Active { get; set; } = true;

    internal static void Update()
    {
        var active = Engine.Instance?.IsActive ?? false;
        // Monocle gives the keyboard an empty state while the debug console is open; this stub
        // ignores Engine.Commands.Open and reads the keyboard whenever the window is active.
        Keyboard.Update(active);
        foreach (var pad in GamePads)
            pad.Update(active);
    }

    public sealed class KeyboardData
    {
        public KeyboardState PreviousState { get; private set; }
        public KeyboardState CurrentState { get; private set; }

        internal void Update(bool active)
        {
            PreviousState = CurrentState;
            CurrentState = active && Active ? Microsoft.Xna.Framework.Input.Keyboard.GetState() : default;
        }

        public bool Check(Keys key) => CurrentState.IsKeyDown(key);
        public bool Pressed(Keys key) => CurrentState.IsKeyDown(key) && !PreviousState.IsKeyDown(key);
    }

    public sealed class GamePadData(PlayerIndex index)
    {
        public GamePadState CurrentState { get; private set; }

        internal void Update(bool active) => CurrentState = active ? GamePad.GetState(index) : default;
    }
}
