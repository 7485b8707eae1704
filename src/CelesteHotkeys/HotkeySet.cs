/*
 * The module's keybinds, each with the command it fires. Update reads every keybind's live binding
 * and fires a command once, on the update its chord of keys becomes complete.
 */
using System;
using System.Collections.Generic;

namespace Celeste.Mod.CelesteHotkeys;

/// <summary>A set of keybinds that fire their commands when their key chords are pressed.</summary>
internal sealed class HotkeySet<TSettings> where TSettings : class {
    /// <summary>The keybinds, in the order the keybind screen lists them.</summary>
    public IReadOnlyList<Keybind<TSettings>> Keybinds { get; }

    private readonly Func<TSettings> settings;
    private readonly Action[] commands;
    private HotkeyInput previous;

    public HotkeySet(Func<TSettings> settings, params (Keybind<TSettings> Keybind, Action Command)[] hotkeys) {
        this.settings = settings;
        Keybinds = Array.ConvertAll(hotkeys, hotkey => hotkey.Keybind);
        commands = Array.ConvertAll(hotkeys, hotkey => hotkey.Command);
    }

    /// <summary>The keybind's binding in the current settings, or null when there are none.</summary>
    public ButtonBinding Binding(Keybind<TSettings> keybind) => keybind.Binding(settings());

    /// <summary>Fires the command of each chord that is complete in this input and was not in the last one.</summary>
    public void Update(HotkeyInput input) {
        for (int i = 0; i < commands.Length; i++) {
            ButtonBinding binding = Binding(Keybinds[i]);
            if (Held(binding, input) && !Held(binding, previous))
                commands[i]();
        }
        previous = input;
    }

    // An empty chord counts as held in every input, so it never becomes complete: a cleared binding fires nothing.
    private static bool Held(ButtonBinding binding, HotkeyInput input)
        => binding is not null && binding.Keys.TrueForAll(input.Keyboard.IsKeyDown);
}
