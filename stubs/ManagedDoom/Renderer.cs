// Stand-in for the DOOM engine ManagedDoom's renderer (a host that isn't rebuilt here): the WAD's
// TITLEPIC in its PLAYPAL colours, a darker band while the menu is open and a dot where the player
// is, column by column into the RGBA buffer that the plug-in's video uploads.
using System;

namespace ManagedDoom.Video
{
    public sealed class Renderer
    {
        private readonly byte[] _title;

        public Renderer(Config config, GameContent content)
        {
            // Index (x * Height + y) * 4, y from the top.
            _title = new byte[4 * Width * Height];
            for (var i = 3; i < _title.Length; i += 4) _title[i] = 255;
            var wad = content.Wad;
            if (wad.GetLumpNumber("PLAYPAL") == -1 || wad.GetLumpNumber("TITLEPIC") == -1) return;
            var palette = wad.ReadLump("PLAYPAL");
            var patch = wad.ReadLump("TITLEPIC");
            int width = BitConverter.ToInt16(patch, 0);
            for (var x = 0; x < Math.Min(width, Width); x++)
            {
                // A column is posts of (top, length, pad, pixels, pad), ended by 255.
                var p = BitConverter.ToInt32(patch, 8 + 4 * x);
                while (patch[p] != 255)
                {
                    int top = patch[p], length = patch[p + 1];
                    for (var i = 0; i < length && top + i < Height; i++)
                    {
                        var colour = patch[p + 3 + i] * 3;
                        var at = 4 * (x * Height + top + i);
                        _title[at] = palette[colour];
                        _title[at + 1] = palette[colour + 1];
                        _title[at + 2] = palette[colour + 2];
                    }
                    p += length + 4;
                }
            }
        }

        public int Width => 320;
        public int Height => 200;
        public int MaxWindowSize => 11;
        public int WindowSize { get; set; } = 7;
        public bool DisplayMessage { get; set; } = true;
        public int MaxGammaCorrectionLevel => 10;
        public int GammaCorrectionLevel { get; set; }
        public int WipeBandCount => 321;
        public int WipeHeight => 200;

        public void InitializeWipe() { }

        public void Render(Doom doom, byte[] destination, Fixed frameFrac)
        {
            Array.Copy(_title, destination, _title.Length);
            if (doom.MenuActive)
                for (var x = 0; x < Width; x++)
                for (var y = 60; y < 140; y++)
                for (var c = 0; c < 3; c++) destination[4 * (x * Height + y) + c] /= 3;
            if (doom.Player == null) return;
            // One pixel for 8 map units, from the middle of the screen, north up.
            var px = Width / 2 + (int)(doom.Player.X.ToFloat() / 8);
            var py = Height / 2 - (int)(doom.Player.Y.ToFloat() / 8);
            for (var x = px - 1; x <= px + 1; x++)
            for (var y = py - 1; y <= py + 1; y++)
            {
                if (x < 0 || y < 0 || x >= Width || y >= Height) continue;
                var at = 4 * (x * Height + y);
                destination[at] = 255;
                destination[at + 1] = 0;
                destination[at + 2] = 0;
            }
        }
    }
}
