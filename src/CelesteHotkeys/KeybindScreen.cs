/*
 * The HUD screen that lists the keybinds with their chords. Up/Down choose one, Delete clears it,
 * Enter records a new chord from the keys pressed until all are released, and Escape saves and
 * leaves. A chord of only modifiers and screen keys is refused, as is a recording that times out.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod.CelesteHotkeys;

/// <summary>The screen on which the player rebinds the keybinds of a hotkey set.</summary>
internal sealed class KeybindScreen<TSettings> : Entity where TSettings : class {
    private const float TimeoutSeconds = 5f;

    // Keys that cannot make a chord on their own: the modifiers and the keys this screen reads.
    private static readonly Keys[] NotAlone = [
        Keys.LeftShift, Keys.RightShift, Keys.LeftControl, Keys.RightControl, Keys.LeftAlt, Keys.RightAlt,
        Keys.LeftWindows, Keys.RightWindows, Keys.Up, Keys.Down, Keys.Enter, Keys.Escape, Keys.Delete,
    ];

    /// <summary>Called when the screen is left, after the settings are saved.</summary>
    public Action OnClose { get; init; }

    private readonly HotkeySet<TSettings> hotkeys;
    private readonly KeybindScreenText text;
    private readonly Action save;
    private readonly List<Keys> chord = [];
    private HotkeyInput previous = HotkeyInput.Current();
    private int selection;
    private bool recording;
    private float timeLeft;

    public KeybindScreen(HotkeySet<TSettings> hotkeys, KeybindScreenText text, Action save) {
        this.hotkeys = hotkeys;
        this.text = text;
        this.save = save;
        Tag = Tags.HUD | Tags.PauseUpdate;
        Depth = -1_000_000;
    }

    public override void Update() {
        base.Update();
        HotkeyInput input = HotkeyInput.Current();
        if (recording) {
            recording = Record(input, Engine.RawDeltaTime) == ChordStep.Recording;
        } else if (Pressed(input, Keys.Enter)) {
            StartRecording(input);
        } else if (Pressed(input, Keys.Escape)) {
            save();
            OnClose?.Invoke();
            RemoveSelf();
        } else if (Pressed(input, Keys.Up)) {
            selection = Math.Max(selection - 1, 0);
        } else if (Pressed(input, Keys.Down)) {
            selection = Math.Min(selection + 1, hotkeys.Keybinds.Count - 1);
        } else if (Pressed(input, Keys.Delete)) {
            hotkeys.Binding(hotkeys.Keybinds[selection])?.Keys.Clear();
        }
        previous = input;
    }

    /// <summary>Starts recording a chord for the chosen keybind; keys already down in the input are not part of it.</summary>
    internal void StartRecording(HotkeyInput input) {
        chord.Clear();
        timeLeft = TimeoutSeconds;
        previous = input;
        recording = true;
    }

    /// <summary>
    /// Takes one update's input while recording: adds the keys that went down since the last input,
    /// and once all keys are up stores the chord into the chosen keybind's binding.
    /// </summary>
    internal ChordStep Record(HotkeyInput input, float seconds) {
        Keys[] down = input.Keyboard.GetPressedKeys();
        foreach (Keys key in down)
            if (!previous.Keyboard.IsKeyDown(key) && !chord.Contains(key))
                chord.Add(key);
        previous = input;
        timeLeft -= seconds;
        if (timeLeft <= 0f)
            return ChordStep.Refused;
        if (down.Length > 0 || chord.Count == 0)
            return ChordStep.Recording;
        if (chord.TrueForAll(key => Array.IndexOf(NotAlone, key) >= 0))
            return ChordStep.Refused;
        hotkeys.Binding(hotkeys.Keybinds[selection])?.Keys = [.. chord];
        return ChordStep.Done;
    }

    private bool Pressed(HotkeyInput input, Keys key) => input.Keyboard.IsKeyDown(key) && !previous.Keyboard.IsKeyDown(key);

    public override void Render() {
        Draw.Rect(0, 0, 1920, 1080, Color.Black * 0.85f);
        ActiveFont.DrawOutline(Dialog.Clean(text.HeaderId), new Vector2(960, 160), new Vector2(0.5f, 0.5f), Vector2.One * 1.5f, Color.White, 2f, Color.Black);
        for (int i = 0; i < hotkeys.Keybinds.Count; i++) {
            Keybind<TSettings> keybind = hotkeys.Keybinds[i];
            Color color = i == selection ? TextMenu.HighlightColor : Color.White;
            List<Keys> keys = recording && i == selection ? chord : hotkeys.Binding(keybind)?.Keys ?? [];
            float y = 320 + i * 90;
            ActiveFont.DrawOutline(Dialog.Clean(keybind.LabelId), new Vector2(240, y), new Vector2(0f, 0.5f), Vector2.One, color, 2f, Color.Black);
            ActiveFont.DrawOutline(string.Join(" + ", keys), new Vector2(1680, y), new Vector2(1f, 0.5f), Vector2.One, color, 2f, Color.Black);
        }
        if (recording) {
            DrawHint(Dialog.Clean(text.ComboHintId), 880);
            DrawHint(string.Format(Dialog.Clean(text.TimeoutFormatId), (int)MathF.Ceiling(timeLeft)), 940);
        } else {
            DrawHint(Dialog.Clean(text.PageComboHintId), 880);
            DrawHint(Dialog.Clean(text.ClearHintId), 940);
        }
    }

    private static void DrawHint(string hint, float y)
        => ActiveFont.DrawOutline(hint, new Vector2(960, y), new Vector2(0.5f, 0.5f), Vector2.One * 0.6f, Color.Gray, 2f, Color.Black);
}
