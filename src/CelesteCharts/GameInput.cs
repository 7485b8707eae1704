/*
 * Samples the mouse and modifier keys into one shared PointerFeed, mapping window pixels into
 * 1920x1080 HUD space. A detour on Scene.BeforeUpdate feeds it at the start of every update;
 * without the detour, Current feeds it on its first call instead. PointerFeed.Due, keyed by the
 * engine frame counter, keeps repeated feeds in one frame from advancing it twice. Load and Unload
 * are called from ChartLayer's own.
 */
using Monocle;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MonoMod.RuntimeDetour;
using System;
using System.Reflection;

namespace Celeste.Mod.CelesteCharts;

/// The cursor, feeding one <c>PointerFeed</c> while the game is live. The feed advances
/// one frame per engine frame rather than on every read: charts are read more than once
/// per frame, and a click must not be consumed by whichever chart asks first.
/// <c>Blank</c> freezes the frame for the console, an inactive window and disabled input.
internal static class GameInput {
    private static MonoMod.RuntimeDetour.Hook _hook;

    /// <summary>
    /// The engine's frame counter, the key that decides whether a feed is due.
    /// </summary>
    public static long Frame => (long)Engine.FrameCounter;

    public static bool Loaded => _hook != null;

    /// The frame's pointer. Without the hook, the first read of a frame feeds it.
    public static Pointer Current() {
        // With the detour in place feeding already happened this frame, so Current only reads.
        if (_hook == null) {
            Feed();
        }
        return _feed.Pointer;
    }

    /// Where the pointer is, in HUD space, without consuming its clicks.
    public static (float X, float Y) Position() {
        // Reads the mouse directly, so between feeds it can differ from the position in Current.
        return ToHud(Mouse.GetState());
    }

    public static void Load() {
        if (_hook != null) {
            return;
        }
        MethodInfo method = typeof(Scene).GetMethod(nameof(Scene.BeforeUpdate), BindingFlags.Instance | BindingFlags.Public, Type.EmptyTypes);
        if (method == null) {
            Logger.Log(LogLevel.Warn, nameof(CelesteCharts), "Scene.BeforeUpdate() not found: the pointer advances on its first read of a frame.");
            return;
        }
        Action<Action<Scene>, Scene> callback = BeforeUpdate;
        // Default priority, unlike the render detour, since only the timing of the feed matters
        // here.
        _hook = new(method, callback, new DetourConfig(nameof(CelesteCharts) + ".Input/" + typeof(GameInput).Assembly.GetName().Name));
    }

    public static void Unload() {
        _hook?.Dispose();
        _hook = null;
    }

    private static void BeforeUpdate(Action<Scene> orig, Scene scene) {
        // Feeding before orig gives every entity that updates this frame the same fresh pointer.
        Feed();
        orig(scene);
    }

    private static readonly PointerFeed _feed = new();

    /// Cards are laid out for 1080p, so the window pixels are scaled to that space.
    private static (float X, float Y) ToHud(MouseState mouse) {
        Viewport view = Engine.Viewport;
        // Example: a 1280x720 view at (0, 0) maps the mouse at (640, 360) to (960, 540); a view
        // offset such as letterboxing is subtracted first.
        return ((mouse.X - view.X) * (1920f / view.Width), (mouse.Y - view.Y) * (1080f / view.Height));
    }

    /// Feeds this frame's mouse and modifier keys, once per frame.
    private static void Feed() {
        long frame = Frame;
        if (!_feed.Due(frame)) {
            return;
        }
        MouseState mouse = Mouse.GetState();
        (float x, float y) = ToHud(mouse);
        // Both branches give the pointer a wheel of 0 and hand the raw ScrollWheelValue over
        // separately.
        if (Blanked) {
            // No buttons, no wheel: a click that lands while one of the above is open must
            // not pay out when the game gets the pointer back.
            _feed.Blank(frame, new(x, y, false, false, false, 0, false, false, false, Engine.RawDeltaTime), mouse.ScrollWheelValue);
            return;
        }
        // Modifiers come from the game's own keyboard snapshot for this frame.
        KeyboardState keyboard = MInput.Keyboard.CurrentState;
        _feed.Feed(frame, new(x, y,
            mouse.LeftButton == ButtonState.Pressed,
            mouse.RightButton == ButtonState.Pressed,
            mouse.MiddleButton == ButtonState.Pressed,
            0,
            keyboard.IsKeyDown(Keys.LeftShift) || keyboard.IsKeyDown(Keys.RightShift),
            keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl),
            keyboard.IsKeyDown(Keys.LeftAlt) || keyboard.IsKeyDown(Keys.RightAlt),
            Engine.RawDeltaTime), mouse.ScrollWheelValue);
    }

    /// An inactive window, disabled input or the open console: none of them should work a
    /// chart, and none of them should pay out a click that landed on one while open.
    private static bool Blanked {
        get {
            // Any one of the three blanks the pointer; the console check is skipped when no
            // command console exists.
            if (!Engine.Instance.IsActive || !MInput.Active) {
                return true;
            }
            return Engine.Commands?.Open == true;
        }
    }
}
