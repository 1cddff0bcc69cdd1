// Stand-in for the game's own assembly (Assembly-CSharp, part of the host program that isn't
// rebuilt here): the singletons, managers and controllers with the members that the plug-in reads,
// each holding its state for the host to set. Methods that Harmony patches aren't inlined, so a
// patch is never bypassed.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FocusType = MapSystems.FocusType;
using UnityEngine;

namespace MapSystems
{
    public enum FocusType { Desk, Ground, Handheld }
}

public enum LockState { None, Sitting, Traveling, Menu }
public enum FishingState { NONE, CASTING }
public enum MovementState { GROUND, FRONT, AIR, IN_BUBBLE }
public enum GroundState { GROND, AIR }
public enum PropType { Laptop, DIYGadget }

public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    protected MonoSingleton() { I = (T)this; }
    public static T I { get; private set; }
}

public abstract class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
{
    protected NetworkSingleton() { I = (T)this; }
    public static T I { get; private set; }
}

public abstract class ScriptableSingleton<T> where T : ScriptableSingleton<T>
{
    protected ScriptableSingleton() { I = (T)this; }
    public static T I { get; private set; }
}

public sealed class GameSettings : ScriptableSingleton<GameSettings>
{
    public List<FocusType> FocusTypes = new List<FocusType>();
    public List<PropType> PropTypes = new List<PropType>();
    public List<bool> FocusIsSummerDLC = new List<bool>();
}

public sealed class TaskManager : MonoSingleton<TaskManager>
{
    public bool IsWriting;
    public LockState LockState;

    /// <summary>True while a game window takes the keys from the tasks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCancelInputs() => LockState != LockState.None && LockState != LockState.Sitting;
}

public sealed class InputManager : MonoSingleton<InputManager>
{
    public bool EnterKeyDown { get; private set; }
    public bool EnterKeyUp { get; private set; }
    public bool IsMouseButton0Down { get; private set; }
    public bool IsMouseButton1 { get; private set; }
    public bool IsMouseButton1Up { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        EnterKeyDown = Input.GetKeyDown(KeyCode.Return);
        EnterKeyUp = Input.GetKeyUp(KeyCode.Return);
        IsMouseButton0Down = Input.GetMouseButtonDown(0);
        IsMouseButton1 = Input.GetMouseButton(1);
        IsMouseButton1Up = Input.GetMouseButtonUp(1);
    }
}

public sealed class QuadPainterGPU : MonoBehaviour
{
    public bool IsActive;
    /// <summary>Where the last stroke point was, in screen fractions; x -1 breaks the stroke.</summary>
    private Vector2 previousUV = new Vector2(-1f, -1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!IsActive || !Input.GetMouseButton(0)) return;
        var mouse = Input.mousePosition;
        previousUV = new Vector2(mouse.x / Screen.width, mouse.y / Screen.height);
    }
}

public sealed class PlayerMovementController : MonoBehaviour
{
    public bool IsAnimation, IsStair, IsLake, IsInWater;
    public MovementState MovementState;
    public GroundState GroundState;
}

public sealed class FocusAreaController : MonoBehaviour { }

public sealed class PlayerFocusController : MonoBehaviour
{
    public bool IsFocus;
    public bool IsSelectorOpened;
    public bool Focusable = true;
    public List<FocusAreaController> FocusAreaControllers = new List<FocusAreaController>();
    public FocusAreaController CurrentFocusAreaController { get; private set; }
    /// <summary>What the last SetFocus sat down with.</summary>
    public FocusType SittingType;
    public int SittingOrdinal = -1;
    // The plug-in sets these through reflection, by name.
#pragma warning disable CS0649
    private bool _isFocusChange;
    private List<FocusType> _simpledFocusTypes = new List<FocusType>();
    private int _currentFocusMainIndex;
#pragma warning restore CS0649

    private bool IsFocusable() => Focusable;

    /// <summary>Sits down on the main focus type's slot of that ordinal.</summary>
    public void SetFocus(int ordinal)
    {
        if (_isFocusChange || _currentFocusMainIndex < 0 || _currentFocusMainIndex >= _simpledFocusTypes.Count) return;
        SittingType = _simpledFocusTypes[_currentFocusMainIndex];
        SittingOrdinal = ordinal;
        IsFocus = true;
    }
}

public sealed class TextChannelManager : NetworkSingleton<TextChannelManager>
{
    public PlayerFocusController MainFocusController;
    public PlayerMovementController MainMovementController;
}

public sealed class BasketBallManager : NetworkSingleton<BasketBallManager>
{
    public bool IsBallOnMyHand;
    public bool IsInBasketBallCourtColorful;
    public void DropBall() => IsBallOnMyHand = false;
}

public sealed class FishingManager : MonoSingleton<FishingManager>
{
    public FishingState FishingState;
}

public sealed class MainSceneManager : MonoSingleton<MainSceneManager>
{
    public Transform MusicHillTransform;
}

public sealed class DataManager : MonoSingleton<DataManager>
{
    /// <summary>A purchase of the game's: not owned here.</summary>
    public bool IsHaveSummerDLC { get; private set; }

    /// <summary>For a test's own call only; no start or setting grants it.</summary>
    public void GrantSummerDLCForTest() => IsHaveSummerDLC = true;
}
