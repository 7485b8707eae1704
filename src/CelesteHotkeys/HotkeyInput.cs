using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod.CelesteHotkeys;

/// <summary>The inputs a keybind is matched against, taken once per update.</summary>
internal readonly record struct HotkeyInput(KeyboardState Keyboard, GamePadState Pad) {
    /// <summary>Read from MInput.</summary>
    internal static HotkeyInput Current()
        => new(MInput.Keyboard.CurrentState, MInput.GamePads[Input.Gamepad].CurrentState);
}
