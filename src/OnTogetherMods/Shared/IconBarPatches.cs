using HarmonyLib;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    internal static partial class IconBar
    {
        // Keeps clicks on the row from reaching the game. While the mouse is over the row, the
        // game's left-press flag is cleared, and a right press that began on the row has its
        // flags cleared until it is released. Painting is skipped while a left press that began
        // on the row is held or while the mouse is over the row.
        private static class Patches
        {
            /// <summary>
            /// Bound to InputManager's property setters in Apply. A missing property throws there,
            /// and Patch logs it.
            /// </summary>
            private static System.Action<InputManager, bool> _setMouse0Down;
            private static System.Action<InputManager, bool> _setMouse1;
            private static System.Action<InputManager, bool> _setMouse1Up;
            private static AccessTools.FieldRef<QuadPainterGPU, Vector2> _previousUV;
            private static bool _leftOnBar;
            private static bool _rightOnBar;

            public static void Apply(Harmony harmony)
            {
                _setMouse0Down = Setter("IsMouseButton0Down");
                _setMouse1 = Setter("IsMouseButton1");
                _setMouse1Up = Setter("IsMouseButton1Up");
                harmony.Patch(
                    AccessTools.Method(typeof(InputManager), "Update"),
                    postfix: new HarmonyMethod(typeof(Patches), "InputPostfix"));
                _previousUV = AccessTools.FieldRefAccess<QuadPainterGPU, Vector2>("previousUV");
                harmony.Patch(
                    AccessTools.Method(typeof(QuadPainterGPU), "Update"),
                    prefix: new HarmonyMethod(typeof(Patches), "PaintPrefix"));
            }

            /// <summary>
            /// Runs after the game's input update, so it overrides the flags just set for this
            /// frame. MouseOver reflects what the host published, at most two frames back.
            /// </summary>
            private static void InputPostfix(InputManager __instance)
            {
                bool over = IconBar.MouseOver;
                // Records whether each press started over the row.
                if (Input.GetMouseButtonDown(0)) _leftOnBar = over;
                if (Input.GetMouseButtonDown(1)) _rightOnBar = over;
                if (over)
                {
                    // Only the left press flag is cleared; the held and release flags stay as the
                    // game set them.
                    _setMouse0Down(__instance, false);
                }
                if (_rightOnBar)
                {
                    _setMouse1(__instance, false);
                    _setMouse1Up(__instance, false);
                }
                // Cleared only after use, so on the frame a right press is released its up flag is
                // still blocked.
                if (!Input.GetMouseButton(0)) _leftOnBar = false;
                if (!Input.GetMouseButton(1)) _rightOnBar = false;
            }

            // Resetting previousUV to -1 starts the next stroke fresh instead of joining it to
            // the point where painting stopped.
            private static bool PaintPrefix(QuadPainterGPU __instance)
            {
                // Returning false skips the game's Update for this frame.
                if (__instance.IsActive && (_leftOnBar || IconBar.MouseOver))
                {
                    _previousUV(__instance).x = -1f;
                    return false;
                }
                return true;
            }

            private static System.Action<InputManager, bool> Setter(string property)
            {
                return (System.Action<InputManager, bool>)System.Delegate.CreateDelegate(typeof(System.Action<InputManager, bool>),
                    AccessTools.PropertySetter(typeof(InputManager), property));
            }
        }
    }
}
