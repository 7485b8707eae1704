/*
 * Lifts chart entities out of the HUD pass and draws them after the whole engine frame through a
 * detour on Engine.RenderCore, or leaves them to the scene's own HUD drawing when no detour can be
 * made. Entities join through Add, which attaches a Mark component. Show, ShowAll and Pass keep
 * each entity's Visible flag in step with its mark's Shown and Failed flags, so the scene draws a
 * chart itself only while late drawing is off. AroundFrame wraps every frame: on a small view it
 * fills the 1920x1080 buffer, runs the frame, then stretches the buffer over the screen; otherwise
 * it draws straight on top after the frame. Unload hands every marked entity back to the scene.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.CelesteCharts;

/// Draws charts after the whole frame, above other mods' overlays, when Engine.RenderCore()
/// can be hooked; otherwise the charts stay in the HUD pass.
///
/// While the view is smaller than 1920x1080, the charts are drawn to a 1920x1080 target
/// first and that target is drawn onto the screen.
internal static class ChartLayer {
    /// <summary>
    /// Late drawing needs both the setting and a live detour; every visibility decision reads this,
    /// so a shown, unfailed entity is visible to the scene exactly when this is false.
    /// </summary>
    private static bool Late => _enabled && _hook != null;

    public static bool Loaded => _hook != null;

    /// While the charts' sprite batch is open.
    public static bool Drawing { get; private set; }


    private static bool _enabled = true;
    /// <summary>
    /// Flipping the setting moves every marked entity in the current scene to or from the scene's
    /// own drawing; the early return skips that scan when nothing changes.
    /// </summary>
    public static bool Enabled {
        get => _enabled;
        set {
            if (_enabled == value) {
                return;
            }
            _enabled = value;
            ShowAll(Engine.Scene, !Late);
        }
    }

    private static MonoMod.RuntimeDetour.Hook _hook;

    /// A HUD-resolution target for views smaller than 1920x1080.
    private static VirtualRenderTarget _buffer;

    private static readonly List<ChartLayer.Mark> Marks = new();

    /// The frame's render targets, and the viewport: SetRenderTargets/SetRenderTarget also
    /// reset the viewport, so restoring the targets alone leaves the rest of the game
    /// drawing into the corner of the screen.
    private static RenderTargetBinding[] _bound = Array.Empty<RenderTargetBinding>();

    private static Viewport _viewport;

    private static bool _rebind;

    /// <summary>
    /// Cached delegates, so Pass allocates nothing per entity per frame.
    /// </summary>
    private static readonly Action<Entity> RenderEntity = entity => entity.Render();

    private static readonly Action<Entity, Exception> ReportFailure = (entity, e) =>
        Logger.Log(LogLevel.Warn, nameof(CelesteCharts), $"{typeof(ChartLayer).Assembly.GetName().Name}: {entity.GetType().FullName} threw while drawing and is hidden from now on.\n{e}");

    /// <summary>
    /// GameInput is loaded on every call, even when this detour already exists, so the input detour
    /// is tried on its own terms.
    /// </summary>
    public static void Load() {
        GameInput.Load();
        if (_hook != null) {
            return;
        }
        MethodInfo method = typeof(Engine).GetMethod("RenderCore", BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes);
        if (method == null) {
            Logger.Log(LogLevel.Warn, nameof(CelesteCharts), "Engine.RenderCore() not found: charts draw in the HUD pass, under other mods' overlays.");
            return;
        }
        // The maximum priority and sub-priority put AroundFrame outermost among detours of
        // RenderCore, so its pass follows everything drawn inside the frame.
        _hook = new Hook(method, (Action<Action<Engine>, Engine>)AroundFrame,
            new DetourConfig(nameof(CelesteCharts) + ".Layer/" + typeof(ChartLayer).Assembly.GetName().Name, int.MaxValue, subPriority: int.MaxValue));
        // Entities added before this were made visible to the scene; now that late drawing exists
        // they are hidden from it.
        ShowAll(Engine.Scene, !Late);
    }

    public static void Unload() {
        GameInput.Unload();
        _hook?.Dispose();
        _hook = null;
        _buffer?.Dispose();
        _buffer = null;
        // With the detour gone Late is false, so passing true lets the scene draw every shown,
        // unfailed mark again.
        ShowAll(Engine.Scene, true);
    }

    /// Adds an entity that is ours to hide: an overlay skips any entity marked this way.
    public static T Add<T>(T entity) where T : Entity {
        // The check keeps an entity from getting a second Mark when Add is called twice.
        if (entity.Get<Mark>() == null) {
            entity.Add(new Mark());
        }
        // A new entity is drawn by the scene only when no late pass will draw it.
        entity.Visible = !Late;
        return entity;
    }

    /// Shows or hides, remembering the change even while this entity is redirected.
    public static void Show(Entity entity, bool shown) {
        Mark mark = entity.Get<Mark>();
        if (mark != null) {
            mark.Shown = shown;
        }
        // Example: with late drawing on, Show(e, true) records Shown but leaves Visible false,
        // since Pass will draw it; an unmarked entity simply takes the value.
        entity.Visible = shown && (mark == null || (!Late && !mark.Failed));
    }

    private static void ShowAll(Scene scene, bool visible) {
        if (scene == null) {
            return;
        }
        EntityList entities = scene.Entities;
        for (int i = 0; i < entities.Count; i++) {
            Mark mark = entities[i].Get<Mark>();
            if (mark != null) {
                entities[i].Visible = visible && mark.Shown && !mark.Failed;
            }
        }
    }

    /// <summary>
    /// Non-level scenes pass straight through. On a 1280x720 view the charts go into the buffer
    /// before orig, and the buffer is composited after orig only when that pass drew something; at
    /// full size, or without late drawing, Pass draws after orig through the screen matrix.
    /// </summary>
    private static void AroundFrame(Action<Engine> orig, Engine engine) {
        if (Engine.Scene is not Level level) {
            orig(engine);
            return;
        }
        bool toBuffer = Late && (Engine.ViewWidth < 1920 || Engine.ViewHeight < 1080) && Pass(level, toBuffer: true);
        orig(engine);
        if (!toBuffer) {
            Pass(level, toBuffer: false);
            return;
        }
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None,
            RasterizerState.CullNone, null, Engine.ScreenMatrix);
        // The buffer is 1920x1080 and Engine.ScreenMatrix scales it onto the view, so charts laid
        // out for 1080p fill a smaller screen.
        Draw.SpriteBatch.Draw(_buffer.Target, Vector2.Zero, Color.White);
        Draw.SpriteBatch.End();
    }

    /// Draws the marked entities that are shown, and returns whether it drew anything at
    /// all. toBuffer draws them into the 1920x1080 target instead of the current one.
    private static bool Pass(Level level, bool toBuffer) {
        // Read once, so every entity in this pass is judged by the same value.
        bool late = Late;
        bool drawn = false;
        // Holding the journal key on the pause menu hides the charts
        bool journal = level.Paused && level.PauseMainMenuOpen && level.AllowHudHide && Input.MenuJournal?.Check == true;
        List<Mark> charts = Collect(level);
        try {
            for (int i = 0; i < charts.Count; i++) {
                Mark mark = charts[i];
                Entity entity = mark.Entity;
                // Resyncing each frame keeps late-drawn charts invisible to the scene, so none of
                // them is drawn twice.
                bool shown = mark.Shown && !late && !mark.Failed;
                if (entity.Visible != shown) {
                    entity.Visible = shown;
                }
                if (!late || !mark.Shown || mark.Failed || journal) {
                    continue;
                }
                // The first chart drawn starts the sprite batch
                if (!Drawing) {
                    Begin(toBuffer);
                    Drawing = drawn = true;
                }
                // The ref lets DrawGuard record the failure on the mark; a failed mark is skipped
                // here and kept hidden by Show and ShowAll.
                if (!DrawGuard.TryDraw(entity, ref mark.Failed, RenderEntity, ReportFailure)) {
                    // A renderer that threw may have left the batch or the render target elsewhere
                    Restart(toBuffer);
                }
            }
        } finally {
            // Unconditional: a chart may have started the batch and then faulted before
            // or while drawing, and the game's own batches must not remain inside ours.
            try {
                if (Drawing) {
                    Drawing = false;
                    Draw.SpriteBatch.End();
                }
            } finally {
                // Marks is a shared static list; clearing it drops the entity references until the
                // next frame collects them again.
                charts.Clear();
                // Targets are restored only after End, because ending the batch is what flushes
                // its draws into the buffer.
                if (_rebind) {
                    Rebind();
                }
            }
        }
        return drawn;
    }

    /// The marked entities, back to front by depth when the tracker knows the marks, and in
    /// entity order otherwise.
    private static List<Mark> Collect(Level level) {
        // The list is reused every frame, so callers must finish with it before Collect runs
        // again.
        Marks.Clear();
        if (level.Tracker.Components.TryGetValue(typeof(Mark), out List<Component> marks)) {
            for (int i = 0; i < marks.Count; i++) {
                if (marks[i] is Mark mark && marks[i].Entity != null) {
                    Marks.Add(mark);
                }
            }
            // Insertion sort by Depth, highest first, so lower depths end on top; the strict
            // comparison keeps equal depths in tracker order. Example: depths [0, 100, -50] become
            // [100, 0, -50].
            for (int i = 1; i < Marks.Count; i++) {
                Mark mark = Marks[i];
                int depth = mark.Entity.Depth;
                int x = i - 1;
                for (; x >= 0 && Marks[x].Entity.Depth < depth; x--) {
                    Marks[x + 1] = Marks[x];
                }
                Marks[x + 1] = mark;
            }
        } else {
            EntityList entities = level.Entities;
            for (int i = 0; i < entities.Count; i++) {
                if (entities[i].Get<Mark>() is { } mark) {
                    Marks.Add(mark);
                }
            }
        }
        return Marks;
    }

    /// <summary>
    /// When buffering, saves the frame's bindings and viewport for Rebind, creates the buffer once
    /// and clears it transparent so the composite covers only what the charts drew.
    /// </summary>
    private static void Begin(bool toBuffer) {
        if (toBuffer) {
            GraphicsDevice device = Engine.Graphics.GraphicsDevice;
            // Called with null it only counts the bindings, so the array is reallocated only when
            // the count changes, and the second call fills it.
            int count = device.GetRenderTargetsNoAllocEXT(null);
            if (_bound.Length != count) {
                _bound = new RenderTargetBinding[count];
            }
            device.GetRenderTargetsNoAllocEXT(_bound);
            _viewport = device.Viewport;
            _rebind = true;
            _buffer ??= VirtualContent.CreateRenderTarget("celestecharts-late/" + typeof(ChartLayer).Assembly.GetName().Name, 1920, 1080);
            device.SetRenderTarget(_buffer.Target);
            device.Clear(Color.Transparent);
        }
        BeginBatch(toBuffer);
    }

    private static void Rebind() {
        _rebind = false;
        GraphicsDevice device = Engine.Graphics.GraphicsDevice;
        // Null binds the back buffer; it is used when nothing was bound or a saved target has been
        // disposed since.
        device.SetRenderTargets(_bound.Length == 0 || AnyDisposed(_bound) ? null : _bound);
        device.Viewport = _viewport;
        Array.Clear(_bound); // bindings hold targets that the game may still own
    }

    private static bool AnyDisposed(RenderTargetBinding[] bindings) {
        for (int i = 0; i < bindings.Length; i++) {
            Texture texture = bindings[i].RenderTarget;
            if (texture is { IsDisposed: true }) {
                return true;
            }
        }
        return false;
    }

    /// Puts the sprite batch and the render target back after a renderer that left either
    /// one elsewhere, and resets any fade a renderer forgot.
    private static void Restart(bool toBuffer) {
        GameCanvas.Fade = 1;
        try {
            Draw.SpriteBatch.End();
        } catch (InvalidOperationException) {
            // The renderer's own mismatch broke ours out already; reopening below still
            // has to happen or the rest of the frame would draw into nothing.
        }
        // Null is the back buffer, the target an unbuffered pass draws into after the frame.
        RenderTarget2D expected = toBuffer ? _buffer.Target : null;
        RenderTargetBinding[] bound = Engine.Graphics.GraphicsDevice.GetRenderTargets();
        // Rebinds only when the bindings differ, for example a renderer left its own single target
        // bound in place of the buffer.
        if (bound.Length != (expected != null ? 1 : 0) || (expected != null && bound[0].RenderTarget != expected)) {
            Engine.Graphics.GraphicsDevice.SetRenderTarget(expected);
        }
        BeginBatch(toBuffer);
    }

    /// <summary>
    /// Identity inside the buffer, which is already HUD-sized; the screen matrix maps HUD
    /// coordinates onto the view.
    /// </summary>
    private static void BeginBatch(bool toBuffer) => Draw.SpriteBatch.Begin(
        SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None,
        RasterizerState.CullNone, null,
        toBuffer ? Matrix.Identity : Engine.ScreenMatrix);

    /// <summary>
    /// Tracked lets Collect read marks from the scene's tracker. The base call makes the component
    /// inactive and invisible, so it never updates or renders itself. Failed is a field so
    /// DrawGuard can take it by ref.
    /// </summary>
    [Tracked(false)]
    private sealed class Mark : Component {
        public bool Failed;
        public bool Shown = true;

        public Mark() : base(false, false) {
        }
    }
}
