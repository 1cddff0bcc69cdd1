// Not Unity's: the host's side of the Unity stand-in. The host presses keys and mouse buttons,
// moves the mouse and scrolls, then Frame() runs one frame as the engine would: time, Update on
// every live behaviour, the frame's IMGUI events and a Repaint through OnGUI, then the audio
// filters. It keeps what the last Repaint drew and the samples that the audio filters wrote.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    public sealed class Player
    {
        private static readonly Color32 Backdrop = new Color32(40, 40, 48, 255);
        private static readonly Color32 Line = new Color32(255, 255, 255, 160);
        private readonly List<Event> _events = new List<Event>();
        private float _clickTime = -10f;
        private Vector2 _clickAt;
        private int _clickButton = -1, _clickCount;
        private HashSet<KeyCode> _nextDown = new HashSet<KeyCode>(), _nextUp = new HashSet<KeyCode>();
        private bool[] _nextMouseDown = new bool[3], _nextMouseUp = new bool[3];

        /// <summary>The player whose screen GUI draws into.</summary>
        public static Player Current { get; private set; }

        public float DeltaTime { get; set; } = 1f / 60f;
        /// <summary>What the last Repaint drew: DrawTexture and style backgrounds, boxes as outlines.</summary>
        public Texture2D ScreenImage { get; private set; }
        /// <summary>Each label, button and style text of the last Repaint, with its rect in screen pixels.</summary>
        public List<(string Text, Rect Rect)> Texts { get; } = new List<(string, Rect)>();
        /// <summary>Stereo samples at AudioSettings.outputSampleRate that the audio filters wrote.</summary>
        public List<float> Samples { get; } = new List<float>();

        /// <summary>A fresh world: every object from before is destroyed and nothing is held.</summary>
        public Player()
        {
            foreach (var obj in GameObject.All.ToList()) Object.Destroy(obj);
            Input.Held.Clear();
            Array.Clear(Input.MouseHeld);
            GUIUtility.hotControl = 0;
            Current = this;
        }

        public void MoveMouse(float x, float y)
        {
            var delta = new Vector2(x, y) - Input.Mouse;
            Input.Mouse = new Vector2(x, y);
            if (Input.MouseHeld.Any(held => held)) Queue(EventType.MouseDrag, Array.IndexOf(Input.MouseHeld, true), delta);
        }

        public void PressMouse(int button = 0)
        {
            Input.MouseHeld[button] = true;
            _nextMouseDown[button] = true;
            var again = button == _clickButton && Time.unscaledTime - _clickTime < 0.3f && (Input.Mouse - _clickAt).sqrMagnitude < 25f;
            _clickCount = again ? _clickCount + 1 : 1;
            (_clickTime, _clickAt, _clickButton) = (Time.unscaledTime, Input.Mouse, button);
            Queue(EventType.MouseDown, button, Vector2.zero).clickCount = _clickCount;
        }

        public void ReleaseMouse(int button = 0)
        {
            Input.MouseHeld[button] = false;
            _nextMouseUp[button] = true;
            Queue(EventType.MouseUp, button, Vector2.zero).clickCount = _clickCount;
        }

        public void Scroll(float dy) => Queue(EventType.ScrollWheel, 0, new Vector2(0, dy));

        public void Press(KeyCode key)
        {
            Input.Held.Add(key);
            _nextDown.Add(key);
            Queue(EventType.KeyDown, 0, Vector2.zero).keyCode = key;
        }

        public void Release(KeyCode key)
        {
            Input.Held.Remove(key);
            _nextUp.Add(key);
            Queue(EventType.KeyUp, 0, Vector2.zero).keyCode = key;
        }

        private Event Queue(EventType type, int button, Vector2 delta)
        {
            var e = new Event { type = type, button = button, delta = delta, ScreenPosition = Input.Mouse };
            _events.Add(e);
            return e;
        }

        public void Frame()
        {
            Current = this;
            Time.frameCount++;
            Time.unscaledDeltaTime = DeltaTime;
            Time.unscaledTime += DeltaTime;
            (Input.Down, _nextDown) = (_nextDown, new HashSet<KeyCode>());
            (Input.Up, _nextUp) = (_nextUp, new HashSet<KeyCode>());
            (Input.MouseDown, _nextMouseDown) = (_nextMouseDown, new bool[3]);
            (Input.MouseUp, _nextMouseUp) = (_nextMouseUp, new bool[3]);

            foreach (var behaviour in Live()) if (Runs(behaviour)) behaviour.Send("Update");

            // Lower GUI.depth gets input first and is drawn last, on top.
            var gui = Live().Where(b => b.Has("OnGUI")).OrderBy(b => b.GuiDepth).ToList();
            var events = _events.ToList();
            _events.Clear();
            foreach (var e in events)
            foreach (var behaviour in gui) OnGUI(behaviour, e);

            if (ScreenImage == null || ScreenImage.width != Screen.width || ScreenImage.height != Screen.height)
                ScreenImage = new Texture2D(Screen.width, Screen.height);
            Array.Fill(ScreenImage.Pixels, Backdrop);
            Texts.Clear();
            var repaint = new Event { type = EventType.Repaint, ScreenPosition = Input.Mouse };
            for (var i = gui.Count - 1; i >= 0; i--) OnGUI(gui[i], repaint);
            Event.current = null;

            var frames = (int)Math.Round(AudioSettings.outputSampleRate * DeltaTime);
            var mix = new float[frames * 2];
            foreach (var source in Object.FindObjectsOfType<AudioSource>())
            {
                if (!Runs(source) || !source.isPlaying) continue;
                var data = source.Mix(frames);
                foreach (var filter in source.gameObject.Components.OfType<MonoBehaviour>().ToList())
                    if (Runs(filter) && filter.Has("OnAudioFilterRead")) filter.Send("OnAudioFilterRead", data, 2);
                for (var i = 0; i < mix.Length; i++) mix[i] += data[i];
            }
            Samples.AddRange(mix);
        }

        private static MonoBehaviour[] Live() => Object.FindObjectsOfType<MonoBehaviour>();

        private static bool Runs(Behaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;

        private static void OnGUI(MonoBehaviour behaviour, Event e)
        {
            if (!Runs(behaviour)) return;
            Event.current = e;
            GUI.matrix = Matrix4x4.identity;
            GUI.depth = behaviour.GuiDepth;
            GUI.ControlBase = behaviour.InstanceId * 1000;
            GUI.ControlCount = 0;
            behaviour.Send("OnGUI");
            behaviour.GuiDepth = GUI.depth;
        }

        /// <summary>Draws a texture over a GUI rect through GUI.matrix, nearest pixel, alpha blended.</summary>
        internal void DrawTexture(Rect rect, Texture2D texture)
        {
            var matrix = GUI.matrix;
            var inverse = matrix.inverse;
            // The 2D part of the inverse, taken once: local = origin + px * right + py * down.
            Vector2 origin = inverse.MultiplyPoint3x4(Vector3.zero);
            var right = (Vector2)inverse.MultiplyPoint3x4(new Vector3(1, 0, 0)) - origin;
            var down = (Vector2)inverse.MultiplyPoint3x4(new Vector3(0, 1, 0)) - origin;
            var box = Bounds(rect, matrix);
            int top = (int)Math.Max(0, box.y), bottom = (int)Math.Min(Screen.height, box.yMax);
            int left = (int)Math.Max(0, box.x), end = (int)Math.Min(Screen.width, box.xMax);
            for (var py = top; py < bottom; py++)
            for (var px = left; px < end; px++)
            {
                var local = new Vector2(
                    origin.x + (px + 0.5f) * right.x + (py + 0.5f) * down.x,
                    origin.y + (px + 0.5f) * right.y + (py + 0.5f) * down.y);
                if (!rect.Contains(local)) continue;
                var tx = Math.Min(texture.width - 1, (int)((local.x - rect.x) / rect.width * texture.width));
                // The last row of a texture is its top.
                var ty = texture.height - 1 - Math.Min(texture.height - 1, (int)((local.y - rect.y) / rect.height * texture.height));
                Blend(px, py, texture.Pixels[ty * texture.width + tx]);
            }
        }

        internal void Outline(Rect rect)
        {
            var box = Bounds(rect, GUI.matrix);
            int left = (int)box.x, top = (int)box.y, right = (int)box.xMax - 1, bottom = (int)box.yMax - 1;
            for (var x = left; x <= right; x++) { Blend(x, top, Line); Blend(x, bottom, Line); }
            for (var y = top; y <= bottom; y++) { Blend(left, y, Line); Blend(right, y, Line); }
        }

        internal void Text(string text, Rect rect) => Texts.Add((text, Bounds(rect, GUI.matrix)));

        private static Rect Bounds(Rect rect, Matrix4x4 matrix)
        {
            var corners = new[] { new Vector3(rect.x, rect.y, 0), new Vector3(rect.xMax, rect.y, 0), new Vector3(rect.x, rect.yMax, 0), new Vector3(rect.xMax, rect.yMax, 0) }
                .Select(matrix.MultiplyPoint3x4).ToList();
            float x = corners.Min(c => c.x), y = corners.Min(c => c.y);
            return new Rect(x, y, corners.Max(c => c.x) - x, corners.Max(c => c.y) - y);
        }

        private void Blend(int x, int y, Color32 src)
        {
            if (x < 0 || y < 0 || x >= ScreenImage.width || y >= ScreenImage.height || src.a == 0) return;
            var i = (ScreenImage.height - 1 - y) * ScreenImage.width + x;
            var dst = ScreenImage.Pixels[i];
            byte Mix(byte s, byte d) => (byte)((s * src.a + d * (255 - src.a)) / 255);
            ScreenImage.Pixels[i] = new Color32(Mix(src.r, dst.r), Mix(src.g, dst.g), Mix(src.b, dst.b), 255);
        }
    }
}
