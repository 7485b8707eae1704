/*
 * Makes a menu button that, when pressed, takes focus from the menu, adds a keybind screen to the
 * current scene and gives focus back to the menu when the screen closes.
 */
using System;
using Monocle;

namespace Celeste.Mod.CelesteHotkeys;

/// <summary>Builds the menu button that opens the keybind screen.</summary>
internal static class HotkeyMenu {
    internal static TextMenu.Button OpenButton<TSettings>(TextMenu menu, HotkeySet<TSettings> hotkeys, KeybindScreenText text, Action save)
            where TSettings : class {
        var button = new TextMenu.Button(Dialog.Clean(text.HeaderId, null));
        button.Pressed(() => {
            menu.Focused = false;
            KeybindScreen<TSettings> screen = new(hotkeys, text, save) {
                OnClose = () => menu.Focused = true,
            };
            Scene scene = Engine.Scene;
            scene.Add(screen);
            // Forcing UpdateLists at the end of the frame moves the queued screen into the scene's
            // entity list before the next update.
            scene.OnEndOfFrame += () => scene.Entities.UpdateLists();
        });
        return button;
    }
}
