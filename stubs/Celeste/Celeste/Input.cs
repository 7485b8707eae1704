/*
 * Stand-in for the game's Input bindings the mod reads: the game pad in use and the journal
 * button (Tab), as a Monocle VirtualButton.
 */
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Monocle
{
    public sealed class VirtualButton(Keys key)
    {
        public Keys Key { get; } = key;
        public bool Check => MInput.Keyboard.Check(Key);
    }
}

namespace Celeste
{
    public static class Input
    {
        public static int Gamepad { get; set; }
        public static VirtualButton MenuJournal { get; } = new(Keys.Tab);
    }
}
