// The start: a console program that does the game's and BepInEx's part on the stand-ins and no
// more, loads the plug-in as BepInEx would, then runs the commands read from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

// The host folder comes from "--dir path" only when exactly those two arguments are given. Any
// other arguments give null here, and World then makes a new folder under the temp path.
var world = new World(args.Length == 2 && args[0] == "--dir" ? args[1] : null);
Console.WriteLine($"Host folder: {world.Dir}");
world.LoadPlugin();
var player = world.Player;

string line;
// Each input line is one command, chosen by its first word. The loop ends at the end of input or
// on "quit".
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // Numbers are read with the invariant culture, so "0.5" parses the same on every locale. A
    // missing word throws IndexOutOfRangeException, which the catch below reports.
    float F(int i) => float.Parse(words[i], System.Globalization.CultureInfo.InvariantCulture);
    void Frames(int n) => world.Frames(n);
    try
    {
        switch (words[0])
        {
            case "frames": Frames(int.Parse(words[1])); break;
            // One frame runs after the move so that it takes effect before the next command is
            // read.
            case "mouse": player.MoveMouse(F(1), F(2)); Frames(1); break;
            // Only a fourth word of exactly "right" picks button 1. Anything else clicks button 0,
            // so "click 10 20" and "click 10 20 left" both use button 0.
            case "click": world.Click(F(1), F(2), words.Length > 3 && words[3] == "right" ? 1 : 0); break;
            case "doubleclick": world.DoubleClick(F(1), F(2)); break;
            case "drag": world.Drag(F(1), F(2), F(3), F(4)); break;
            case "scroll": player.MoveMouse(F(1), F(2)); player.Scroll(F(3)); Frames(1); break;
            // Key names match regardless of case, so "press return" gives KeyCode.Return. An
            // unknown name throws ArgumentException, which is reported and skipped.
            case "press": player.Press(Enum.Parse<KeyCode>(words[1], true)); Frames(1); break;
            case "release": player.Release(Enum.Parse<KeyCode>(words[1], true)); Frames(1); break;
            case "tap": world.Tap(Enum.Parse<KeyCode>(words[1], true)); break;
            case "typing": world.Tasks.IsWriting = words[1] == "on"; Frames(1); break;
            case "lock": world.Tasks.LockState = Enum.Parse<LockState>(words[1], true); Frames(1); break;
            case "painter": world.Painter.IsActive = words[1] == "on"; Frames(1); break;
            case "scene": SceneManager.LoadScene(int.Parse(words[1])); Frames(1); break;
            case "screen":
                foreach (var (text, rect) in player.Texts) Console.WriteLine($"{rect} {text.Replace("\n", "\\n")}");
                break;
            case "shot": File.WriteAllBytes(words[1], player.ScreenImage.EncodeToPNG()); Console.WriteLine($"Saved {words[1]}"); break;
            case "wav": WriteWav(words[1], player.Samples); Console.WriteLine($"Saved {words[1]}"); break;
            case "state":
                var input = world.Input;
                Console.WriteLine($"IsCancelInputs={world.Tasks.IsCancelInputs()} EnterKeyDown={input.EnterKeyDown} EnterKeyUp={input.EnterKeyUp} " +
                    $"IsMouseButton0Down={input.IsMouseButton0Down} IsMouseButton1={input.IsMouseButton1} IsMouseButton1Up={input.IsMouseButton1Up} " +
                    $"previousUV={world.PreviousUV} sitting={world.Focus.IsFocus}");
                break;
            case "quit":
                // The plug-in's GameObject is destroyed before returning, and returning ends the
                // program.
                UnityEngine.Object.Destroy(world.Loader);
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
    // The RIFF size counts the 36 header bytes that follow it plus two bytes per sample, so 1000
    // values give 2036.
    writer.Write(36 + samples.Count * 2);
    writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
    writer.Write(16);
    writer.Write((short)1);
    writer.Write((short)2);
    writer.Write(rate);
    // The byte rate and the block align on the next line follow from 2 channels of 2 bytes each.
    // For example, 44100 Hz gives 176400 bytes a second and a block of 4.
    writer.Write(rate * 4);
    writer.Write((short)4);
    writer.Write((short)16);
    writer.Write(Encoding.ASCII.GetBytes("data"));
    writer.Write(samples.Count * 2);
    // Each value is clamped to -1..1, then scaled and truncated toward zero: 0.5 gives 16383 and
    // -1 gives -32767. The list is written in order, so a player reads it as alternating left and
    // right values.
    foreach (var s in samples) writer.Write((short)(Math.Clamp(s, -1f, 1f) * 32767));
}
