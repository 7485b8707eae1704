/*
 * Stand-in for the game's Level: a plain level of six rooms, a-00 to a-05, with no art: it draws
 * the room's name and a placeholder box. Right goes on to the next room (a room transition), Left
 * back one room, Escape opens the pause menu: Resume, then under each loaded module's name the
 * items its CreateModMenuSection adds. Raises the Everest level events.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste;

public sealed class Session
{
    /// <summary>The room the player is in.</summary>
    public string Level { get; set; }
}

public sealed class Player
{
    public enum IntroTypes
    {
        Transition,
        Respawn,
    }
}

public class Level : Scene
{
    public static readonly string[] Rooms = ["a-00", "a-01", "a-02", "a-03", "a-04", "a-05"];

    public Session Session { get; } = new() { Level = Rooms[0] };
    public bool PauseMainMenuOpen { get; private set; }
    public bool AllowHudHide { get; set; } = true;
    public bool Completed { get; set; }

    private TextMenu _pauseMenu;

    public override void Begin()
    {
        base.Begin();
        Mod.Logger.Log(Mod.LogLevel.Info, "Level", $"Entered room {Session.Level}");
        Mod.Everest.Events.Level.LoadLevel(this, Player.IntroTypes.Respawn, isFromLoader: true);
    }

    public override void Update()
    {
        if (!Paused)
        {
            var keys = MInput.Keyboard;
            var room = Array.IndexOf(Rooms, Session.Level);
            if (keys.Pressed(Keys.Right) && room < Rooms.Length - 1)
                TransitionTo(Rooms[room + 1]);
            else if (keys.Pressed(Keys.Left) && room > 0)
                TransitionTo(Rooms[room - 1]);
            else if (keys.Pressed(Keys.Escape))
                Pause();
        }
        base.Update();
    }

    public override void AfterUpdate()
    {
        base.AfterUpdate();
        Mod.Everest.Events.Level.AfterUpdate(this);
    }

    /// <summary>Moves the player into another room, as a room transition does.</summary>
    private void TransitionTo(string room)
    {
        Session.Level = room;
        Mod.Logger.Log(Mod.LogLevel.Info, "Level", $"Entered room {room}");
        Mod.Everest.Events.Level.LoadLevel(this, Player.IntroTypes.Transition, isFromLoader: false);
    }

    private void Pause()
    {
        if (Paused)
            return;
        Paused = true;
        PauseMainMenuOpen = true;
        _pauseMenu = new TextMenu();
        _pauseMenu.Add(new TextMenu.Header(Dialog.Has("menu_pause_title") ? Dialog.Clean("menu_pause_title") : "PAUSED"));
        _pauseMenu.Add(new TextMenu.Button(Dialog.Has("menu_pause_resume") ? Dialog.Clean("menu_pause_resume") : "Resume").Pressed(Unpause));
        foreach (var module in Mod.Everest.Modules)
        {
            _pauseMenu.Add(new TextMenu.SubHeader(module.Metadata.Name));
            module.CreateModMenuSection(_pauseMenu, inGame: true, snapshot: null);
        }
        _pauseMenu.OnESC = _pauseMenu.OnCancel = Unpause;
        Add(_pauseMenu);
        Audio.Play("event:/ui/game/pause");
    }

    private void Unpause()
    {
        if (!Paused)
            return;
        _pauseMenu?.Close();
        _pauseMenu = null;
        Paused = false;
        PauseMainMenuOpen = false;
        Audio.Play("event:/ui/game/unpause");
    }

    public override void Render()
    {
        Engine.Instance.GraphicsDevice.Clear(new Color(24, 28, 48));
        Draw.SpriteBatch.Begin(default, null, null, null, null, null, Engine.ScreenMatrix);
        Draw.Rect(360, 300, 1200, 560, new Color(60, 70, 110));
        Draw.Rect(360, 860, 1200, 24, new Color(110, 90, 70));
        ActiveFont.DrawOutline(Session.Level, new Vector2(960, 420), new Vector2(0.5f, 0.5f), Vector2.One * 2f,
            Color.White, 2f, Color.Black);
        ActiveFont.Draw("Left / Right: change room    Esc: pause", new Vector2(960, 1040), new Vector2(0.5f, 0.5f),
            Vector2.One * 0.5f, Color.Gray);
        Draw.SpriteBatch.End();
        base.Render();
    }
}
