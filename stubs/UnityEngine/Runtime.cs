// Stand-in for the Unity engine (a host program that isn't rebuilt here): input, screen, time,
// scenes, the application, the log and the UI canvas, with only the members that the plug-in and
// the other stand-ins use. StandIn.Player sets the input and time each frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Pause, Escape, Space, Quote, Comma, Minus, Period, Slash,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon, Equals, LeftBracket, Backslash, RightBracket, BackQuote,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();
        internal static readonly bool[] MouseHeld = new bool[3];
        internal static bool[] MouseDown = new bool[3], MouseUp = new bool[3];
        /// <summary>In screen pixels from the top left.</summary>
        internal static Vector2 Mouse;

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetMouseButton(int button) => MouseHeld[button];
        public static bool GetMouseButtonDown(int button) => MouseDown[button];
        public static bool GetMouseButtonUp(int button) => MouseUp[button];
        /// <summary>From the bottom left, as in Unity.</summary>
        public static Vector3 mousePosition => new Vector3(Mouse.x, Screen.height - Mouse.y, 0);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public enum RuntimePlatform { WindowsPlayer, LinuxPlayer }

    public static class Application
    {
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath { get; set; } = "";
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasRenderer : Component { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        private static int _active;
        public static Scene GetActiveScene() => new Scene { buildIndex = _active };
        /// <summary>Only the active scene's index changes: the host keeps its objects.</summary>
        public static void LoadScene(int sceneBuildIndex) => _active = sceneBuildIndex;
    }
}

namespace UnityEngine.UI
{
    public sealed class GraphicRaycaster : Behaviour { }

    public sealed class Image : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }
}
