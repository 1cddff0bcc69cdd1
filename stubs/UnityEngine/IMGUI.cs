// Stand-in for the Unity engine (a host program that isn't rebuilt here): immediate-mode GUI by
// Unity's rules for events and hot controls, drawing into StandIn.Player's screen image, with only
// the members that the plug-in and the other stand-ins use.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Ignore, Used }
    public enum FocusType { Keyboard, Passive }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class ExitGUIException : Exception { }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public int button { get; internal set; }
        public int clickCount { get; internal set; }
        public Vector2 delta { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        /// <summary>In screen pixels from the top left.</summary>
        internal Vector2 ScreenPosition;

        /// <summary>In the space of the current GUI.matrix, as in Unity.</summary>
        public Vector2 mousePosition
        {
            get => GUI.matrix.inverse.MultiplyPoint3x4(ScreenPosition);
            set => ScreenPosition = GUI.matrix.MultiplyPoint3x4(value);
        }

        public void Use() => type = EventType.Used;

        /// <summary>A mouse event that another control holds is Ignore for this one.</summary>
        public EventType GetTypeForControl(int controlId)
        {
            var mouse = type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag;
            if (mouse && GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlId) return EventType.Ignore;
            return type;
        }
    }

    /// <summary>
    /// GetControlID ignores its focus type and counts up from the behaviour's base, so no control
    /// here ever takes keyboard focus, unlike Unity, where Keyboard controls can.
    /// </summary>
    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        /// <summary>A behaviour's controls get the same ids, in call order, in every event.</summary>
        public static int GetControlID(FocusType focus) => GUI.ControlBase + ++GUI.ControlCount;
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle { Outlined = true };
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle { Outlined = true };
    }

    public sealed class GUIStyle
    {
        public static readonly GUIStyle none = new GUIStyle();
        /// <summary>The skin's boxes and buttons are drawn as thin outlines.</summary>
        internal bool Outlined;
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            Outlined = other.Outlined;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            border = other.border;
            padding = other.padding;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }

        /// <summary>From the text's longest line and line count, at its font size.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = content.text.Split('\n');
            var longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            // Size comes from 0.55 of the font size per character and 1.3 per line, with 13 when
            // unset, rather than from the font's glyphs as in Unity: ten characters at size 20
            // give 110 pixels wide plus padding.
            var size = fontSize > 0 ? fontSize : 13;
            return new Vector2(
                Mathf.Ceil(longest * size * 0.55f) + padding.left + padding.right,
                Mathf.Ceil(lines.Length * size * 1.3f) + padding.top + padding.bottom);
        }

        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            Draw(position, GUIContent.none, isHover, isActive, on, hasKeyboardFocus);

        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            // The hover, active, on and focus flags and the style's colour, font and alignment are
            // ignored and only the normal background is drawn, while Unity picks the style state
            // from those flags.
            if (Event.current?.type != EventType.Repaint || Player.Current == null) return;
            if (normal.background != null) Player.Current.DrawTexture(position, normal.background);
            else if (Outlined) Player.Current.Outline(position);
            if (content.text.Length > 0) Player.Current.Text(content.text, position);
        }
    }

    public static class GUI
    {
        internal static int ControlBase, ControlCount;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static GUISkin skin { get; } = new GUISkin();

        public static void Box(Rect position, GUIContent content, GUIStyle style) => style.Draw(position, content, false, false, false, false);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => style.Draw(position, content, false, false, false, false);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        /// <summary>True on the release, over it, of a press that began on it.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            var id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (position.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return position.Contains(e.mousePosition);
                    }
                    break;
                case EventType.Repaint:
                    style.Draw(position, content, false, false, false, false);
                    break;
            }
            return false;
        }

        /// <summary>Follows a press and drag on it.</summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            var id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            float At() => leftValue + (rightValue - leftValue) * Mathf.Clamp01((e.mousePosition.x - position.x) / position.width);
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (position.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        value = At();
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        value = At();
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    // Only the track's outline is drawn, with no thumb, while Unity's slider draws
                    // a thumb at the value.
                    skin.box.Draw(position, false, false, false, false);
                    break;
            }
            return value;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            // The scale mode and alpha blending are ignored, so the image always fills the
            // rectangle, and textures other than Texture2D draw nothing, while Unity draws any
            // Texture.
            if (Event.current?.type == EventType.Repaint && image is Texture2D texture && texture != null)
                Player.Current?.DrawTexture(position, texture);
        }
    }
}
