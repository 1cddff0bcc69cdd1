using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using MapSystems;
using UnityEngine;
using FocusType = MapSystems.FocusType;

namespace DoomTogether;

/// <summary>
/// Sits the character down with the game's handheld-console prop, so DOOM can have the
/// keyboard. This only happens when the character is standing on the ground and nothing
/// else has the controls: the focus menu, a game window, chat, the stairs, an animation,
/// fishing, the basketball court or a bubble.
/// </summary>
internal static class Gaming
{
    /// <summary>FocusAnywhere's plugin GUID.</summary>
    private const string FocusAnywhereGuid = "cylatec.ontogether.focusanywhere";

    /// <summary>FocusAnywhere's "focus without standing on solid ground", read once.</summary>
    private static bool? _anyGround;

    /// <summary>The game's private focus state.</summary>
    private static readonly AccessTools.FieldRef<PlayerFocusController, bool> IsFocusChange =
        AccessTools.FieldRefAccess<PlayerFocusController, bool>("_isFocusChange");
    /// <summary>
    /// These private game members are bound by name when Gaming is first used, so each name must
    /// match the game's own member or the binding fails.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerFocusController, List<FocusType>> SimpledFocusTypes =
        AccessTools.FieldRefAccess<PlayerFocusController, List<FocusType>>("_simpledFocusTypes");
    private static readonly AccessTools.FieldRef<PlayerFocusController, int> FocusMainIndex =
        AccessTools.FieldRefAccess<PlayerFocusController, int>("_currentFocusMainIndex");
    private static readonly Action<PlayerFocusController, FocusAreaController> SetCurrentFocusArea =
        AccessTools.MethodDelegate<Action<PlayerFocusController, FocusAreaController>>(
            AccessTools.PropertySetter(typeof(PlayerFocusController), nameof(PlayerFocusController.CurrentFocusAreaController)));
    private static readonly Func<PlayerFocusController, bool> IsFocusable =
        AccessTools.MethodDelegate<Func<PlayerFocusController, bool>>(
            AccessTools.Method(typeof(PlayerFocusController), "IsFocusable"));

    /// <summary>
    /// Sits the character down with the handheld console so they have the keyboard back.
    /// Returns null if that worked, otherwise why it didn't.
    /// </summary>
    public static string? TrySitDown()
    {
        var network = NetworkSingleton<TextChannelManager>.I;
        var tasks = MonoSingleton<TaskManager>.I;
        if (network == null || tasks == null ||
            network.MainFocusController == null ||
            network.MainMovementController == null)
            return "the game isn't ready";
        var focus = network.MainFocusController;
        var movement = network.MainMovementController;

        if (focus.IsFocus) return "you're already sitting";

        // The checks run in a fixed order, and the first reason found is the one reported.
        var busy = Busy(tasks, focus, movement);
        if (busy != null) return busy;

        var settings = ScriptableSingleton<GameSettings>.I;
        var types = settings.FocusTypes;
        var props = settings.PropTypes;
        var index = -1;
        // The first slot that holds the handheld prop and is allowed here wins. The loop stops at
        // the shorter list, so a slot missing from either list is never chosen.
        for (var i = 0; i < types.Count && i < props.Count; i++)
            if (props[i] == PropType.DIYGadget && IsAllowed(i, movement, settings)) { index = i; break; }
        if (index < 0) return "the handheld console isn't in your focus menu here";

        var type = types[index];
        // Counts the earlier allowed slots of the same focus type, and that count is what SetFocus
        // is given. With types A, B, A, A, the console at slot 3 and slots 0 and 2 allowed, it is
        // 2.
        var ordinal = 0;
        for (var i = 0; i < index; i++)
            if (types[i] == type && IsAllowed(i, movement, settings)) ordinal++;

        // A basketball in hand is dropped first.
        if (NetworkSingleton<BasketBallManager>.I.IsBallOnMyHand)
            NetworkSingleton<BasketBallManager>.I.DropBall();

        // The focus types without repeats, in order, as the game keeps them for itself;
        // the main index points into this list.
        var simpled = new List<FocusType>();
        // For types A, B, A, C this gives A, B, C, and A's main index is 0.
        foreach (var slotType in types)
            if (!simpled.Contains(slotType)) simpled.Add(slotType);

        // The focus state is put in place before SetFocus is called: no seat area, no pending
        // change, and the console's type as the main type.
        SetCurrentFocusArea(focus, null);
        IsFocusChange(focus) = false;
        SimpledFocusTypes(focus) = simpled;
        FocusMainIndex(focus) = simpled.IndexOf(type);
        focus.SetFocus(ordinal);

        // The game can still refuse: report it, once it has tried.
        return focus.IsFocus ? null : "the game didn't start it";
    }

    /// <summary>
    /// What the character is doing that means sitting down now is a bad idea.
    /// Null when nothing is in the way.
    /// </summary>
    private static string? Busy(TaskManager tasks, PlayerFocusController focus, PlayerMovementController movement)
    {
        if (tasks.IsWriting) return "you're typing";
        if (focus.IsSelectorOpened) return "the focus menu is open";
        if (tasks.LockState != LockState.None) return "a game window is open";
        if (NetworkSingleton<BasketBallManager>.I.IsInBasketBallCourtColorful) return "you're on the basketball court";
        if (MonoSingleton<FishingManager>.I.FishingState != FishingState.NONE) return "you're fishing";
        if (movement.IsAnimation) return "you're in the middle of an animation";
        if (movement.IsStair) return "you're on the stairs";
        if (movement.MovementState == MovementState.IN_BUBBLE) return "you're in a bubble";

        // Standing on the ground, as the game itself measures it.
        var sittable = (movement.MovementState == MovementState.GROUND || movement.MovementState == MovementState.FRONT) &&
            movement.GroundState == GroundState.GROND;
        // FRONT counts as standing as well as GROUND, but only with GroundState GROND.
        if (!sittable) return "you're in the air";

        // With FocusAnywhere letting the player focus anywhere, the rest doesn't apply.
        if (!AnyGround())
        {
            var scene = MonoSingleton<MainSceneManager>.I;
            // Having any focus area nearby counts as a seat spot only when the character is not on
            // the lake.
            if (!movement.IsLake && focus.FocusAreaControllers.Count > 0) return "you're at a seat spot";
            // Squared distances are compared, so no square root is taken; 12.53 works out to a
            // radius of about 3.54 units.
            if (scene != null &&
                (scene.MusicHillTransform.position - focus.transform.position).sqrMagnitude < 12.53f)
                return "you're on the music hill";
            if (!IsFocusable(focus)) return "you can't focus on this ground";
        }
        return null;
    }

    /// <summary>
    /// FocusAnywhere's "Focus" / "AnyGround" setting, read once: false without that mod,
    /// true when it has no such entry.
    /// </summary>
    private static bool AnyGround()
    {
        // Cached on first use in a static field, so later changes to FocusAnywhere's setting
        // aren't seen until the game restarts.
        if (!_anyGround.HasValue)
        {
            _anyGround = false;
            if (Chainloader.PluginInfos.TryGetValue(FocusAnywhereGuid, out var info) && info.Instance != null)
                _anyGround = !info.Instance.Config.TryGetEntry("Focus", "AnyGround", out ConfigEntry<bool> entry) || entry.Value;
        }
        return _anyGround.Value;
    }

    /// <summary>Whether a given slot may be opened where the character is standing.</summary>
    private static bool IsAllowed(int i, PlayerMovementController movement, GameSettings settings) =>
        !movement.IsInWater || i >= settings.FocusIsSummerDLC.Count || !settings.FocusIsSummerDLC[i] || MonoSingleton<DataManager>.I.IsHaveSummerDLC;
}
