/*
 * Stand-in for the game's engine class (Monocle.Engine) on MonoGame's Game: a 1920x1080 window.
 * Each update reads input (MInput), then runs the scene's BeforeUpdate, Update and AfterUpdate,
 * then the scene's end-of-frame actions; a scene set through Scene takes over after that. Each
 * draw runs the non-public RenderCore through the hooks registered on it (MonoMod stand-in).
 * Characters typed into the window go to TextInput.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoMod.RuntimeDetour;

namespace Monocle;

public class Engine : Game
{
    public static Engine Instance { get; private set; }
    public static GraphicsDeviceManager Graphics { get; private set; }
    public static Commands Commands { get; private set; }
    public static int ViewWidth { get; private set; } = 1920;
    public static int ViewHeight { get; private set; } = 1080;
    public static Viewport Viewport { get; private set; } = new(0, 0, 1920, 1080);
    public static Matrix ScreenMatrix { get; private set; } = Matrix.Identity;
    public static float RawDeltaTime { get; private set; }
    public static float DeltaTime { get; private set; }
    public static ulong FrameCounter { get; private set; }

    private static Scene _scene;
    private static Scene _nextScene;

    /// <summary>The running scene; a new one takes over at the end of the frame.</summary>
    public static Scene Scene
    {
        get => _scene;
        set => _nextScene = value;
    }

    private static readonly MethodInfo RenderCoreMethod =
        typeof(Engine).GetMethod(nameof(RenderCore), BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes)!;

    public Engine(string title)
    {
        Instance = this;
        Graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = 1920,
            PreferredBackBufferHeight = 1080,
            SynchronizeWithVerticalRetrace = true,
        };
        Window.Title = title;
        IsMouseVisible = true;
        IsFixedTimeStep = true;
        TargetElapsedTime = TimeSpan.FromSeconds(1.0 / 60.0);
        Commands = new Commands();
    }

    protected override void Initialize()
    {
        base.Initialize();
        Viewport = GraphicsDevice.Viewport;
        ViewWidth = Viewport.Width;
        ViewHeight = Viewport.Height;
        ScreenMatrix = Matrix.CreateScale(ViewWidth / 1920f, ViewHeight / 1080f, 1f);
        Monocle.Draw.Initialize(GraphicsDevice);
        TextInput.Initialize(this);
    }

    protected override void Update(GameTime gameTime)
    {
        RawDeltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        DeltaTime = RawDeltaTime;
        MInput.Update();
        if (_scene != null)
        {
            _scene.BeforeUpdate();
            _scene.Update();
            _scene.AfterUpdate();
            _scene.EndOfFrame();
        }
        if (_nextScene != _scene)
        {
            _scene?.End();
            _scene = _nextScene;
            _scene?.Begin();
        }
        FrameCounter++;
        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        RenderCore();
        base.Draw(gameTime);
    }

    protected virtual void RenderCore() =>
        Detours.Run(RenderCoreMethod, args => { ((Engine)args[0]).RenderScene(); return null; }, this);

    private void RenderScene()
    {
        GraphicsDevice.SetRenderTarget(null);
        GraphicsDevice.Viewport = Viewport;
        GraphicsDevice.Clear(Color.Black);
        _scene?.BeforeRender();
        _scene?.Render();
        _scene?.AfterRender();
    }
}

/// <summary>Stand-in for the debug console: only whether it is open.</summary>
public sealed class Commands
{
    public bool Open { get; set; }
}
