/*
 * Connects the engine renderer to Unity. Each Render call has the renderer fill an RGBA byte
 * buffer, which is then uploaded to one Texture2D exposed through Texture. Window size, message
 * display and gamma settings pass straight through to the renderer.
 */
using ManagedDoom;
using ManagedDoom.Video;
using UnityEngine;

namespace DoomTogether
{
    // Unity backend for the engine's renderer. Renders each frame into an RGBA byte buffer with the
    // engine's Renderer and uploads it to a Texture2D.
    internal sealed class UnityVideo : IVideo, System.IDisposable
    {
        private readonly Renderer _renderer;
        private byte[] _buffer;

        public UnityVideo(Config config, GameContent content)
        {
            _renderer = new Renderer(config, content);
            // Four bytes per pixel for RGBA32.
            _buffer = new byte[4 * _renderer.Width * _renderer.Height];
            // The texture is Height pixels wide and Width pixels tall. Its byte count, 4 * Height
            // * Width, equals the buffer's, so SetPixelData fills it exactly.
            var texture = new Texture2D(_renderer.Height, _renderer.Width, TextureFormat.RGBA32, false, false);
            texture.name = "DoomTogether Screen";
            // Point filtering keeps the pixels sharp when the small image is scaled up.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            // runtime-only asset: hidden and never saved
            texture.hideFlags = HideFlags.HideAndDontSave;
            Texture = texture;
        }

        public Texture2D Texture { get; private set; }

        public int Width
        {
            get { return _renderer.Width; }
        }

        public int Height
        {
            get { return _renderer.Height; }
        }

        public void Render(Doom doom, Fixed frameFrac)
        {
            _renderer.Render(doom, _buffer, frameFrac);
            Texture.SetPixelData(_buffer, 0);
            // Sends the new pixels to the GPU; false skips mipmap updates, and the texture was
            // created without mip levels.
            Texture.Apply(false);
        }

        public void InitializeWipe()
        {
            _renderer.InitializeWipe();
        }

        public bool HasFocus()
        {
            return false;
        }

        public int MaxWindowSize
        {
            get { return _renderer.MaxWindowSize; }
        }

        public int WindowSize
        {
            get
            {
                return _renderer.WindowSize;
            }
            set
            {
                _renderer.WindowSize = value;
            }
        }

        public bool DisplayMessage
        {
            get
            {
                return _renderer.DisplayMessage;
            }
            set
            {
                _renderer.DisplayMessage = value;
            }
        }

        public int MaxGammaCorrectionLevel
        {
            get { return _renderer.MaxGammaCorrectionLevel; }
        }

        public int GammaCorrectionLevel
        {
            get
            {
                return _renderer.GammaCorrectionLevel;
            }
            set
            {
                _renderer.GammaCorrectionLevel = value;
            }
        }

        public int WipeBandCount
        {
            get { return _renderer.WipeBandCount; }
        }

        public int WipeHeight
        {
            get { return _renderer.WipeHeight; }
        }

        public void Dispose()
        {
            // Destroys the texture and clears the reference, so a second call does nothing.
            _buffer = null;
            if (Texture != null)
            {
                Object.Destroy(Texture);
                Texture = null;
            }
        }
    }
}
