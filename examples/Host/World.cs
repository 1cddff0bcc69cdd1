// The host's side, shared by the start and the tests: the paths, the world scene, the game's
// objects with a standing character, and the plug-in loaded as BepInEx would, on the stand-ins.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using FocusType = MapSystems.FocusType;

public sealed class World
{
    public World(string dir = null)
    {
        Dir = dir ?? Path.Combine(Path.GetTempPath(), "doomtogether-" + Guid.NewGuid().ToString("N"));
        Paths.ConfigPath = Path.Combine(Dir, "BepInEx", "config");
        Application.persistentDataPath = Path.Combine(Dir, "data");
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Application.persistentDataPath);
        Player = new Player();
        SceneManager.LoadScene(2);
        var game = new GameObject("Game");
        Tasks = game.AddComponent<TaskManager>();
        Input = game.AddComponent<InputManager>();
        Painter = game.AddComponent<QuadPainterGPU>();
        game.AddComponent<DataManager>();
        game.AddComponent<FishingManager>();
        game.AddComponent<BasketBallManager>();
        game.AddComponent<MainSceneManager>().MusicHillTransform = new GameObject("Music hill") { transform = { position = new Vector3(200, 0, 200) } }.transform;
        var character = new GameObject("Character");
        Focus = character.AddComponent<PlayerFocusController>();
        Movement = character.AddComponent<PlayerMovementController>();
        var channels = game.AddComponent<TextChannelManager>();
        channels.MainFocusController = Focus;
        channels.MainMovementController = Movement;
        // The handheld console is the second slot of the focus menu.
        new GameSettings
        {
            FocusTypes = { FocusType.Desk, FocusType.Handheld },
            PropTypes = { PropType.Laptop, PropType.DIYGadget },
            FocusIsSummerDLC = { false, false },
        };
    }

    public string Dir { get; }
    public Player Player { get; }
    public TaskManager Tasks { get; }
    public InputManager Input { get; }
    public QuadPainterGPU Painter { get; }
    public PlayerFocusController Focus { get; }
    public PlayerMovementController Movement { get; }
    public GameObject Loader { get; private set; }

    /// <summary>The painter's last stroke point, which the game keeps private.</summary>
    public Vector2 PreviousUV => (Vector2)typeof(QuadPainterGPU)
        .GetField("previousUV", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Painter);

    /// <summary>As BepInEx does: the plug-in on a GameObject of its own, so its Awake runs.</summary>
    public void LoadPlugin()
    {
        Loader = new GameObject("BepInEx_Manager");
        Loader.AddComponent<DoomTogether.Plugin>();
        Frames(1);
    }

    public void Frames(int n)
    {
        for (var i = 0; i < n; i++) Player.Frame();
    }

    public void Click(float x, float y, int button = 0)
    {
        Player.MoveMouse(x, y);
        Frames(1);
        Player.PressMouse(button);
        Frames(1);
        Player.ReleaseMouse(button);
        // An icon's click is read in that frame's OnGUI and acted on in the next Update.
        Frames(2);
    }

    public void DoubleClick(float x, float y)
    {
        Player.MoveMouse(x, y);
        for (var i = 0; i < 2; i++)
        {
            Player.PressMouse();
            Frames(1);
            Player.ReleaseMouse();
            Frames(1);
        }
    }

    public void Drag(float x1, float y1, float x2, float y2)
    {
        Player.MoveMouse(x1, y1);
        Frames(1);
        Player.PressMouse();
        Frames(1);
        for (var step = 1; step <= 4; step++)
        {
            Player.MoveMouse(x1 + (x2 - x1) * step / 4, y1 + (y2 - y1) * step / 4);
            Frames(1);
        }
        Player.ReleaseMouse();
        Frames(1);
    }

    public void Tap(KeyCode key)
    {
        Player.Press(key);
        Frames(1);
        Player.Release(key);
        Frames(1);
    }
}
