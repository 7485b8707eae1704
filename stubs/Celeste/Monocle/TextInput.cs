/*
 * Stand-in for Monocle's TextInput: OnInput raises each character typed into the game window, as
 * MonoGame's Window.TextInput reports it. The engine stand-in hooks it up when it initializes.
 */
using Microsoft.Xna.Framework;

namespace Monocle;

public static class TextInput
{
    public static event Action<char> OnInput;

    internal static void Initialize(Game game) => game.Window.TextInput += (_, e) => OnInput?.Invoke(e.Character);
}
