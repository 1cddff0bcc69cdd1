// Stand-in for the DOOM engine ManagedDoom (a host that isn't rebuilt here): the small types that
// the plug-in uses, with DOOM's own movement numbers; written from the plug-in's calls.
using System;

namespace ManagedDoom
{
    public struct Fixed
    {
        public const int FracBits = 16;
        public readonly int Data;
        public Fixed(int data) { Data = data; }
        public static Fixed Zero => new Fixed(0);
        public static Fixed One => new Fixed(1 << FracBits);
        public static Fixed FromDouble(double value) => new Fixed((int)(value * (1 << FracBits)));
        public float ToFloat() => (float)Data / (1 << FracBits);
        public static Fixed operator +(Fixed a, Fixed b) => new Fixed(a.Data + b.Data);
        public static Fixed operator -(Fixed a, Fixed b) => new Fixed(a.Data - b.Data);
    }

    public struct Angle
    {
        public static readonly Angle Ang90 = new Angle(0x40000000);
        public readonly uint Data;
        public Angle(uint data) { Data = data; }
        public double ToRadian() => 2 * Math.PI * Data / 4294967296.0;
        public static Angle operator +(Angle a, Angle b) => new Angle(unchecked(a.Data + b.Data));
    }

    public sealed class Mobj
    {
        public Fixed X;
        public Fixed Y;
        public Angle Angle;
    }

    /// <summary>A repeatable sequence of 0 to 255.</summary>
    public sealed class DoomRandom
    {
        /// <summary>
        /// Next here takes a linear congruential step on a 32-bit state that Clear sets to 1,
        /// unlike ManagedDoom, which steps through DOOM's fixed table of 256 values, so the numbers
        /// differ from the engine's.
        /// </summary>
        private uint _state;
        public DoomRandom() { Clear(); }
        public void Clear() => _state = 1;

        public int Next()
        {
            _state = unchecked(_state * 1103515245u + 12345u);
            return (int)(_state >> 16) & 255;
        }
    }

    public static class TicCmdButtons
    {
        public const byte Attack = 1;
        public const byte Use = 2;
        public const byte Change = 4;
        public const int WeaponShift = 3;
    }

    public sealed class TicCmd
    {
        public sbyte ForwardMove;
        public sbyte SideMove;
        public short AngleTurn;
        public byte Buttons;

        public void Clear()
        {
            ForwardMove = 0;
            SideMove = 0;
            AngleTurn = 0;
            Buttons = 0;
        }
    }

    public static class PlayerBehavior
    {
        /// <summary>Walking, running (and for turns, the slow turn of the first tics).</summary>
        public static readonly int[] ForwardMove = { 0x19, 0x32 };
        public static readonly int[] SideMove = { 0x18, 0x28 };
        public static readonly int[] AngleTurn = { 640, 1280, 320 };
        public const int SlowTurnTics = 6;
        public const int MaxMove = 0x32;
    }

    public enum SfxType { Diffuse, Weapon, Voice, Footstep, Misc }

    /// <summary>
    /// Only these few sounds, numbered in this order, so past PISTOL the values differ from
    /// ManagedDoom's Sfx, where many other sounds come between them.
    /// </summary>
    public enum Sfx { NONE, PISTOL, PSTOP, SWTCHN, SWTCHX, ITEMUP, TINK, RADIO }

    public enum Bgm { NONE, E1M1, INTRO, RUNNIN, DM2TTL }

    public static class DoomInfo
    {
        /// <summary>Lump names without DS, in Sfx's order.</summary>
        public static readonly string[] SfxNames = { "none", "pistol", "pstop", "swtchn", "swtchx", "itemup", "tink", "radio" };
        /// <summary>Lump names without D_, in Bgm's order.</summary>
        public static readonly string[] BgmNames = { "none", "e1m1", "intro", "runnin", "dm2ttl" };
    }

    public enum UpdateResult { None, Completed }

    public enum EventType { KeyDown, KeyUp }

    public sealed class DoomEvent
    {
        public DoomEvent(EventType type, DoomKey key) { Type = type; Key = key; }
        public EventType Type { get; }
        public DoomKey Key { get; }
    }

    public sealed class CommandLineArgs
    {
        /// <summary>Takes -iwad PATH.</summary>
        public CommandLineArgs(string[] args)
        {
            var at = Array.IndexOf(args, "-iwad");
            if (at >= 0 && at + 1 < args.Length) Iwad = args[at + 1];
        }

        public string Iwad { get; }
    }
}
