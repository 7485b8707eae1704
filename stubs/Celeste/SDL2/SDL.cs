/*
 * Stand-in for the SDL2 binding the game's framework carries: the clipboard call the mod makes,
 * on the SDL2 library that MonoGame ships (its window owns the clipboard while the game runs).
 */
using System.Runtime.InteropServices;

namespace SDL2;

public static class SDL
{
    [DllImport("libSDL2-2.0.so.0", EntryPoint = "SDL_SetClipboardText")]
    private static extern int SetClipboardText([MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    public static int SDL_SetClipboardText(string text) => SetClipboardText(text);
}
