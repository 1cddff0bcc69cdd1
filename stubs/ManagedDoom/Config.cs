// Stand-in for the DOOM engine ManagedDoom (a host that isn't rebuilt here): its keys and its
// config, "name = value" lines in a text file, with the options that the plug-in reads; the
// defaults match the plug-in's controls card.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ManagedDoom
{
    public enum DoomKey
    {
        Unknown = -1,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Num0, Num1, Num2, Num3, Num4, Num5, Num6, Num7, Num8, Num9,
        Escape, LControl, LShift, LAlt, RControl, RShift, RAlt,
        LBracket, RBracket, Semicolon, Comma, Period, Quote, Slash, Backslash, Tilde, Equal, Hyphen,
        Space, Enter, Backspace, Tab, PageUp, PageDown, End, Home, Insert, Delete,
        Add, Subtract, Multiply, Divide, Left, Right, Up, Down,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        Pause,
    }

    public sealed class KeyBinding
    {
        public KeyBinding(params DoomKey[] keys) { Keys = keys; }
        public DoomKey[] Keys { get; }
        public override string ToString() => string.Join(", ", Keys);

        public static KeyBinding Parse(string text) => new KeyBinding(text
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(name => Enum.Parse<DoomKey>(name, true)).ToArray());
    }

    public sealed class Config
    {
        public KeyBinding key_forward = new KeyBinding(DoomKey.W, DoomKey.Up);
        public KeyBinding key_backward = new KeyBinding(DoomKey.S, DoomKey.Down);
        public KeyBinding key_strafeleft = new KeyBinding(DoomKey.A);
        public KeyBinding key_straferight = new KeyBinding(DoomKey.D);
        public KeyBinding key_turnleft = new KeyBinding(DoomKey.Left);
        public KeyBinding key_turnright = new KeyBinding(DoomKey.Right);
        public KeyBinding key_fire = new KeyBinding(DoomKey.LControl, DoomKey.RControl);
        public KeyBinding key_use = new KeyBinding(DoomKey.Space);
        public KeyBinding key_run = new KeyBinding(DoomKey.LShift, DoomKey.RShift);
        public KeyBinding key_strafe = new KeyBinding(DoomKey.LAlt, DoomKey.RAlt);
        public int mouse_sensitivity = 8;
        public bool game_alwaysrun = true;
        public int audio_soundvolume = 8;
        public int audio_musicvolume = 8;
        public bool audio_randompitch = true;
        public bool audio_musiceffect = true;

        public Config() { }

        /// <summary>Defaults, with each line of an existing file read over them.</summary>
        public Config(string path)
        {
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split('=', 2, StringSplitOptions.TrimEntries);
                var field = parts.Length == 2 ? typeof(Config).GetField(parts[0]) : null;
                if (field == null) continue;
                try
                {
                    field.SetValue(this, field.FieldType == typeof(KeyBinding) ? KeyBinding.Parse(parts[1])
                        : Convert.ChangeType(parts[1], field.FieldType, CultureInfo.InvariantCulture));
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException)
                {
                    Console.WriteLine($"Config: {line} can't be read; the default stays.");
                }
            }
        }

        public void Save(string path) => File.WriteAllLines(path, typeof(Config)
            .GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Select(f => $"{f.Name} = {Convert.ToString(f.GetValue(this), CultureInfo.InvariantCulture)?.ToLowerInvariant()}"));
    }
}
