using System;
using HarmonyLib;
using UnityEngine;

namespace DoomTogether;

/// <summary>
/// While DOOM holds the keys, the game's tasks are told that their inputs are cancelled,
/// so WASD, Esc and E don't act in the game as well.
/// </summary>
[HarmonyPatch(typeof(TaskManager), nameof(TaskManager.IsCancelInputs))]
internal static class CancelInputsPatch
{
    private static void Postfix(ref bool __result)
    {
        // This only ever forces the result to true; otherwise the game's own answer stands.
        if (DoomWindow.HoldsKeys) __result = true;
    }
}

/// <summary>
/// The buttons the game reads outside the tasks: Enter while DOOM holds the keys, and the
/// left mouse button while the mouse is over DOOM's window.
/// </summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.Update))]
internal static class InputPatch
{
    private static readonly Action<InputManager, bool> SetEnterKeyDown = Setter(nameof(InputManager.EnterKeyDown));
    private static readonly Action<InputManager, bool> SetEnterKeyUp = Setter(nameof(InputManager.EnterKeyUp));
    private static readonly Action<InputManager, bool> SetMouse0Down = Setter(nameof(InputManager.IsMouseButton0Down));

    /// <summary>
    /// Bound once, to each property's setter, when the patch class is first used.
    /// </summary>
    private static Action<InputManager, bool> Setter(string property) =>
        (Action<InputManager, bool>)Delegate.CreateDelegate(typeof(Action<InputManager, bool>),
            AccessTools.PropertySetter(typeof(InputManager), property));

    /// <summary>
    /// As a postfix this runs after the game's Update, so the values it just read for this frame
    /// are overwritten. Only the left button's press is cleared.
    /// </summary>
    private static void Postfix(InputManager __instance)
    {
        // Cleared after the game's own update has set them.
        if (DoomWindow.HoldsKeys)
        {
            SetEnterKeyDown(__instance, false);
            SetEnterKeyUp(__instance, false);
        }
        if (DoomWindow.IsMouseOver) SetMouse0Down(__instance, false);
    }
}

/// <summary>
/// The game's painting doesn't draw while the mouse is over DOOM's window.
/// </summary>
[HarmonyPatch(typeof(QuadPainterGPU), nameof(QuadPainterGPU.Update))]
internal static class PaintPatch
{
    private static readonly AccessTools.FieldRef<QuadPainterGPU, Vector2> PreviousUV =
        AccessTools.FieldRefAccess<QuadPainterGPU, Vector2>("previousUV");

    private static bool Prefix(QuadPainterGPU __instance)
    {
        // Painting runs as usual unless the painter is active and the mouse is over DOOM's window.
        if (!__instance.IsActive || !DoomWindow.IsMouseOver) return true;
        // Breaks the stroke, so the next one doesn't join onto this point.
        PreviousUV(__instance).x = -1f;
        // Returning false skips the game's own Update for this frame.
        return false;
    }
}
