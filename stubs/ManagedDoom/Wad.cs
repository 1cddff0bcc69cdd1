// Stand-in for the DOOM engine ManagedDoom (a host that isn't rebuilt here): reading a WAD's
// directory and lumps, and the game content built from the -iwad file.
using System;
using System.IO;
using System.Text;

namespace ManagedDoom
{
    public sealed class Wad
    {
        private readonly string _path;
        private readonly string[] _names;
        private readonly int[] _positions, _sizes;

        /// <summary>Reads the directory; a missing or malformed file throws saying so.</summary>
        public Wad(string path)
        {
            _path = path;
            if (!File.Exists(path)) throw new FileNotFoundException($"The WAD file {path} doesn't exist.");
            using var reader = new BinaryReader(File.OpenRead(path));
            var length = reader.BaseStream.Length;
            var kind = length >= 12 ? Encoding.ASCII.GetString(reader.ReadBytes(4)) : "";
            var count = length >= 12 ? reader.ReadInt32() : -1;
            var table = length >= 12 ? reader.ReadInt32() : -1;
            if ((kind != "IWAD" && kind != "PWAD") || count < 0 || table < 12 || table + 16L * count > length)
                throw new InvalidDataException($"{Path.GetFileName(path)} isn't a valid WAD file.");
            reader.BaseStream.Position = table;
            _names = new string[count];
            _positions = new int[count];
            _sizes = new int[count];
            for (var i = 0; i < count; i++)
            {
                _positions[i] = reader.ReadInt32();
                _sizes[i] = reader.ReadInt32();
                _names[i] = Encoding.ASCII.GetString(reader.ReadBytes(8)).TrimEnd('\0').ToUpperInvariant();
                if (_positions[i] < 0 || _sizes[i] < 0 || (long)_positions[i] + _sizes[i] > length)
                    throw new InvalidDataException($"{Path.GetFileName(path)} has a lump past its end.");
            }
        }

        /// <summary>The last lump of that name, as DOOM finds it, or -1.</summary>
        public int GetLumpNumber(string name) => Array.LastIndexOf(_names, name.ToUpperInvariant());

        public byte[] ReadLump(string name)
        {
            var number = GetLumpNumber(name);
            if (number < 0) throw new Exception($"The lump {name} was not found.");
            using var stream = File.OpenRead(_path);
            stream.Position = _positions[number];
            var data = new byte[_sizes[number]];
            stream.ReadExactly(data);
            return data;
        }
    }

    public sealed class GameContent
    {
        public GameContent(CommandLineArgs args)
        {
            if (args.Iwad == null) throw new Exception("No IWAD was given.");
            Wad = new Wad(args.Iwad);
        }

        public Wad Wad { get; }
    }

    public static class ConfigUtilities
    {
        /// <summary>True for a file whose header says IWAD.</summary>
        public static bool IsIwad(string path)
        {
            using var stream = File.OpenRead(path);
            var header = new byte[4];
            return stream.Read(header, 0, 4) == 4 && Encoding.ASCII.GetString(header) == "IWAD";
        }
    }
}
