// The start: a console program that does the game's and BepInEx's part on the stand-ins and no
// more, loads the plug-in as BepInEx would, then runs the commands read from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using FocusType = MapSystems.FocusType;

var dir = args.Length == 2 && args[0] == "--dir" ? args[1] : Path.Combine(Path.GetTempPath(), "doomtogether-" + Guid.NewGuid().ToString("N"));
Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
Application.persistentDataPath = Path.Combine(dir, "data");
Directory.CreateDirectory(Paths.ConfigPath);
Directory.CreateDirectory(Application.persistentDataPath);
Console.WriteLine($"Host folder: {dir}");

var player = new Player();
SceneManager.LoadScene(2);
// The game: its managers and a standing character who can sit down with the handheld console.
var game = new GameObject("Game");
var tasks = game.AddComponent<TaskManager>();
game.AddComponent<InputManager>();
var painter = game.AddComponent<QuadPainterGPU>();
game.AddComponent<DataManager>();
game.AddComponent<FishingManager>();
game.AddComponent<BasketBallManager>();
game.AddComponent<MainSceneManager>().MusicHillTransform = new GameObject("Music hill") { transform = { position = new Vector3(200, 0, 200) } }.transform;
var character = new GameObject("Character");
var focus = character.AddComponent<PlayerFocusController>();
var movement = character.AddComponent<PlayerMovementController>();
var channels = game.AddComponent<TextChannelManager>();
channels.MainFocusController = focus;
channels.MainMovementController = movement;
new GameSettings
{
    FocusTypes = { FocusType.Desk, FocusType.Handheld },
    PropTypes = { PropType.Laptop, PropType.DIYGadget },
    FocusIsSummerDLC = { false, false },
};

// As BepInEx does: the plug-in on a GameObject of its own, so its Awake runs.
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<DoomTogether.Plugin>();
player.Frame();

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    float F(int i) => float.Parse(words[i], System.Globalization.CultureInfo.InvariantCulture);
    void Frames(int n) { for (var i = 0; i < n; i++) player.Frame(); }
    void Click(float x, float y, int button)
    {
        player.MoveMouse(x, y);
        Frames(1);
        player.PressMouse(button);
        Frames(1);
        player.ReleaseMouse(button);
        Frames(1);
    }
    try
    {
        switch (words[0])
        {
            case "frames": Frames(int.Parse(words[1])); break;
            case "mouse": player.MoveMouse(F(1), F(2)); Frames(1); break;
            case "click": Click(F(1), F(2), words.Length > 3 && words[3] == "right" ? 1 : 0); break;
            case "doubleclick":
                player.MoveMouse(F(1), F(2));
                for (var i = 0; i < 2; i++)
                {
                    player.PressMouse();
                    Frames(1);
                    player.ReleaseMouse();
                    Frames(1);
                }
                break;
            case "drag":
                player.MoveMouse(F(1), F(2));
                Frames(1);
                player.PressMouse();
                Frames(1);
                for (var step = 1; step <= 4; step++)
                {
                    player.MoveMouse(F(1) + (F(3) - F(1)) * step / 4, F(2) + (F(4) - F(2)) * step / 4);
                    Frames(1);
                }
                player.ReleaseMouse();
                Frames(1);
                break;
            case "scroll": player.MoveMouse(F(1), F(2)); player.Scroll(F(3)); Frames(1); break;
            case "press": player.Press(Enum.Parse<KeyCode>(words[1], true)); Frames(1); break;
            case "release": player.Release(Enum.Parse<KeyCode>(words[1], true)); Frames(1); break;
            case "tap":
                player.Press(Enum.Parse<KeyCode>(words[1], true));
                Frames(1);
                player.Release(Enum.Parse<KeyCode>(words[1], true));
                Frames(1);
                break;
            case "typing": tasks.IsWriting = words[1] == "on"; Frames(1); break;
            case "lock": tasks.LockState = Enum.Parse<LockState>(words[1], true); Frames(1); break;
            case "painter": painter.IsActive = words[1] == "on"; Frames(1); break;
            case "scene": SceneManager.LoadScene(int.Parse(words[1])); Frames(1); break;
            case "screen":
                foreach (var (text, rect) in player.Texts) Console.WriteLine($"{rect} {text.Replace("\n", "\\n")}");
                break;
            case "shot": File.WriteAllBytes(words[1], player.ScreenImage.EncodeToPNG()); Console.WriteLine($"Saved {words[1]}"); break;
            case "wav": WriteWav(words[1], player.Samples); Console.WriteLine($"Saved {words[1]}"); break;
            case "state":
                var input = InputManager.I;
                var uv = (Vector2)typeof(QuadPainterGPU).GetField("previousUV", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(painter);
                Console.WriteLine($"IsCancelInputs={tasks.IsCancelInputs()} EnterKeyDown={input.EnterKeyDown} EnterKeyUp={input.EnterKeyUp} " +
                    $"IsMouseButton0Down={input.IsMouseButton0Down} IsMouseButton1={input.IsMouseButton1} IsMouseButton1Up={input.IsMouseButton1Up} " +
                    $"previousUV={uv} sitting={focus.IsFocus}");
                break;
            case "quit":
                UnityEngine.Object.Destroy(loader);
                return;
            default: Console.WriteLine($"Unknown command: {line}"); break;
        }
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is IOException)
    {
        Console.WriteLine($"Can't run \"{line}\": {e.Message}");
    }
}

// 16-bit stereo PCM at the mixer's rate.
static void WriteWav(string path, List<float> samples)
{
    using var writer = new BinaryWriter(File.Create(path));
    var rate = AudioSettings.outputSampleRate;
    writer.Write(Encoding.ASCII.GetBytes("RIFF"));
    writer.Write(36 + samples.Count * 2);
    writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
    writer.Write(16);
    writer.Write((short)1);
    writer.Write((short)2);
    writer.Write(rate);
    writer.Write(rate * 4);
    writer.Write((short)4);
    writer.Write((short)16);
    writer.Write(Encoding.ASCII.GetBytes("data"));
    writer.Write(samples.Count * 2);
    foreach (var s in samples) writer.Write((short)(Math.Clamp(s, -1f, 1f) * 32767));
}
