using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    // Mod windows laid out for a screen 1080 high, stacked down from the top-left corner with the
    // other mods' windows. Every mod carries a copy of this file, so the panels are shared through
    // the app domain, as IconBar shares its row.
    internal static class PanelStack
    {
        /// <summary>
        /// Hashtable of id to double[4]: order, width, height and the frame it was placed.
        /// </summary>
        private const string PanelsKey = "OnTogetherMods.PanelStack.Panels";
        /// <summary>
        /// Boxed int: the last frame every mod panel stays hidden. A mod that hides the panels
        /// sets it; this one never does.
        /// </summary>
        private const string HiddenKey = "OnTogetherMods.PanelStack.HiddenUntil";
        private const float Height = 1080f;
        private const float Margin = 20f;
        private const float Spacing = 10f;

        /// <summary>The screen's width in units of the 1080-high layout.</summary>
        public static float Width
        {
            get { return Screen.width * Height / Screen.height; }
        }

        public static bool Hidden
        {
            get
            {
                object hiddenUntil = AppDomain.CurrentDomain.GetData(HiddenKey);
                // A missing or non-int value means the panels show.
                return hiddenUntil is int until && Time.frameCount <= until;
            }
        }

        /// <summary>
        /// Scales GUI drawing to the 1080-high layout and returns the matrix to put back with End.
        /// </summary>
        public static Matrix4x4 Begin(out float scale)
        {
            Matrix4x4 saved = GUI.matrix;
            scale = Screen.height / Height;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            return saved;
        }

        public static void End(Matrix4x4 saved)
        {
            GUI.matrix = saved;
        }

        /// <summary>
        /// Where this panel goes among the panels placed in the last two frames: by order, then id,
        /// from the top-left corner downward.
        /// </summary>
        public static Rect Place(string id, int order, Vector2 size)
        {
            int frame = Time.frameCount;
            Hashtable table = IconBar.Table(PanelsKey);
            table[id] = new double[] { order, size.x, size.y, frame };
            List<KeyValuePair<string, double[]>> shown = new List<KeyValuePair<string, double[]>>();
            foreach (DictionaryEntry pair in table)
            {
                double[] panel = pair.Value as double[];
                // A panel not placed in this frame or the last one has closed.
                if (pair.Key is string key && panel != null && panel.Length >= 4 && frame - panel[3] <= 1d)
                {
                    shown.Add(new KeyValuePair<string, double[]>(key, panel));
                }
            }
            shown.Sort((a, b) => a.Value[0] != b.Value[0] ? a.Value[0].CompareTo(b.Value[0]) : string.CompareOrdinal(a.Key, b.Key));
            float y = Margin;
            foreach (KeyValuePair<string, double[]> pair in shown)
            {
                if (pair.Key == id)
                {
                    break;
                }
                y += (float)pair.Value[2] + Spacing;
            }
            return new Rect(Margin, y, size.x, size.y);
        }
    }
}
