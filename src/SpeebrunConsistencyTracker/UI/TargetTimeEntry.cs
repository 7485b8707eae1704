/*
 * A HUD prompt for typing a target time over the menu. It keeps only the characters a time is
 * written with (digits, ':' and '.'); Backspace drops the last one, Enter hands the text to onEnter
 * and closes, Escape closes without it. Closing calls onClose and removes the prompt.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod.SpeebrunConsistencyTracker.UI;

/// <summary>
/// A text entry for a time, drawn in front of the pause menu while the game is paused.
/// </summary>
public class TargetTimeEntry : Entity
{
    private readonly Action<string> _onEnter;
    private readonly Action _onClose;
    private string _text;

    public TargetTimeEntry(string initial, Action<string> onEnter, Action onClose)
    {
        _text = initial;
        _onEnter = onEnter;
        _onClose = onClose;
        Tag = Tags.HUD | Tags.PauseUpdate;
        // In front of the pause menu, which sits at -1,000,000 + 100.
        Depth = -1_000_000;
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        TextInput.OnInput += OnInput;
    }

    public override void Removed(Scene scene)
    {
        TextInput.OnInput -= OnInput;
        base.Removed(scene);
    }

    private void OnInput(char c)
    {
        if (c is >= '0' and <= '9' or ':' or '.')
            _text += c;
    }

    public override void Update()
    {
        base.Update();
        var keys = MInput.Keyboard;
        if (keys.Pressed(Keys.Back) && _text.Length > 0)
        {
            _text = _text[..^1];
        }
        else if (keys.Pressed(Keys.Enter))
        {
            _onEnter(_text);
            Close();
        }
        else if (keys.Pressed(Keys.Escape))
        {
            Close();
        }
    }

    private void Close()
    {
        _onClose();
        RemoveSelf();
    }

    public override void Render()
    {
        Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * 0.5f);
        Draw.Rect(560f, 390f, 800f, 300f, new Color(20, 20, 30));
        ActiveFont.DrawOutline(Dialog.Clean("SCT_TARGET_TIME_ENTRY"), new Vector2(960f, 440f), new Vector2(0.5f, 0.5f),
            Vector2.One * 0.8f, Color.Gray, 2f, Color.Black);
        // The underscore after the text marks where typing goes.
        ActiveFont.DrawOutline(_text + "_", new Vector2(960f, 540f), new Vector2(0.5f, 0.5f), Vector2.One * 1.2f,
            TextMenu.HighlightColor, 2f, Color.Black);
        ActiveFont.DrawOutline(Dialog.Clean("SCT_TARGET_TIME_ENTRY_HINT"), new Vector2(960f, 640f), new Vector2(0.5f, 0.5f),
            Vector2.One * 0.5f, Color.Gray, 2f, Color.Black);
    }
}
