using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using DoomTogether;
using OnTogetherMods.Shared;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, as it does in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the plug-in in a fresh world, as examples/Host does, and reads what it shows.</summary>
internal static class Play
{
    public static readonly Vector2 DemonIcon = new Vector2(1834, 1040);
    public static readonly Vector2 TrayButton = new Vector2(1880, 1040);
    public const string Title = "<b>DOOM TOGETHER</b>";
    public const string NoCard = "[Display]\nControlsSeen = true\n";
    private static StringWriter _log = new StringWriter();

    /// <summary>What the plug-in and the stand-ins logged since the last Load.</summary>
    public static string Log => _log.ToString();

    /// <summary>A world with the plug-in loaded, its .cfg holding these lines first.</summary>
    public static World Load(string cfg = NoCard, string dir = null)
    {
        // A new game session reads IconRow.json afresh.
        typeof(IconBar).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        var world = new World(dir);
        File.AppendAllText(ConfigFile, cfg);
        _log = new StringWriter();
        Console.SetOut(_log);
        world.LoadPlugin();
        return world;
    }

    public static World Open(string cfg = NoCard, string dir = null)
    {
        var world = Load(cfg, dir);
        world.Click(DemonIcon.x, DemonIcon.y);
        return world;
    }

    public static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");
    public static string Cfg(this World world) => File.ReadAllText(ConfigFile);
    public static bool Shows(this World world, string text) => world.Player.Texts.Any(t => t.Text == text);
    public static Rect Where(this World world, string text) => world.Player.Texts.First(t => t.Text == text).Rect;

    public static void ClickOn(this World world, string text)
    {
        var rect = world.Where(text);
        world.Click(rect.center.x, rect.center.y);
    }

    /// <summary>A pixel of the last Repaint, from the top left.</summary>
    public static Color32 Pixel(this World world, float x, float y) =>
        world.Player.ScreenImage.GetPixel32((int)x, Screen.height - 1 - (int)y);

    public static bool Lit(this World world, float x, float y) => world.Pixel(x, y).r > 200;

    /// <summary>The first place, from the top left, showing the demon's red, if any.</summary>
    public static Vector2? Demon(this World world)
    {
        for (var y = 0; y < Screen.height; y++)
        for (var x = 0; x < Screen.width; x++)
        {
            var c = world.Pixel(x, y);
            if (c.r == 224 && c.g == 90 && c.b == 90) return new Vector2(x, y);
        }
        return null;
    }

    /// <summary>The loudest sample written from here on, after these frames.</summary>
    public static float Loudness(this World world, int frames)
    {
        var from = world.Player.Samples.Count;
        world.Frames(frames);
        return world.Player.Samples.Skip(from).Select(Math.Abs).DefaultIfEmpty().Max();
    }

    public static bool Playing(string clip) =>
        UnityEngine.Object.FindObjectsOfType<AudioSource>().Any(s => s.isPlaying && s.clip != null && s.clip.name == clip);

    public static DoomHost Game() => (DoomHost)typeof(DoomWindow).GetField("_game", BindingFlags.NonPublic | BindingFlags.Instance)
        .GetValue(UnityEngine.Object.FindObjectsOfType<DoomWindow>().Single());

    public static string TempFolder() => Directory.CreateTempSubdirectory("doomtogether-test").FullName;
}

/// <summary>Writes small WAD files for the tests.</summary>
internal static class TinyWad
{
    public static string Write(string path, string kind, params (string Name, byte[] Data)[] lumps)
    {
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write(Encoding.ASCII.GetBytes(kind));
        writer.Write(lumps.Length);
        writer.Write(12 + lumps.Sum(l => l.Data.Length));
        foreach (var lump in lumps) writer.Write(lump.Data);
        var at = 12;
        foreach (var lump in lumps)
        {
            writer.Write(at);
            writer.Write(lump.Data.Length);
            writer.Write(Encoding.ASCII.GetBytes(lump.Name.PadRight(8, '\0')));
            at += lump.Data.Length;
        }
        return path;
    }

    /// <summary>Index 1 red, 2 green, 3 blue, 4 white; the rest black.</summary>
    public static byte[] Palette()
    {
        var palette = new byte[768];
        palette[3] = 255;
        palette[7] = 255;
        palette[11] = 255;
        palette[12] = palette[13] = palette[14] = 255;
        return palette;
    }

    /// <summary>A 320 x 200 picture, one post a column.</summary>
    public static byte[] Picture(Func<int, int, byte> colour)
    {
        var data = new MemoryStream();
        var writer = new BinaryWriter(data);
        writer.Write((short)320);
        writer.Write((short)200);
        writer.Write(0);
        for (var x = 0; x < 320; x++) writer.Write(8 + 4 * 320 + x * 205);
        for (var x = 0; x < 320; x++)
        {
            writer.Write(new byte[] { 0, 200, 0 });
            for (var y = 0; y < 200; y++) writer.Write(colour(x, y));
            writer.Write(new byte[] { 0, 255 });
        }
        return data.ToArray();
    }

    /// <summary>A DMX sound: 8-bit unsigned samples after an 8-byte header.</summary>
    public static byte[] Sound(byte[] samples, int rate = 11025)
    {
        var data = new byte[8 + samples.Length];
        data[0] = 3;
        BitConverter.GetBytes((ushort)rate).CopyTo(data, 2);
        BitConverter.GetBytes(samples.Length).CopyTo(data, 4);
        samples.CopyTo(data, 8);
        return data;
    }

    /// <summary>An IWAD whose title picture has a red, green, blue and white quarter.</summary>
    public static string Quarters(string path) => Write(path, "IWAD",
        ("PLAYPAL", Palette()),
        ("TITLEPIC", Picture((x, y) => (byte)(1 + (x < 160 ? 0 : 1) + (y < 100 ? 0 : 2)))),
        ("MAP01", Array.Empty<byte>()));
}
