/*
 * Engine-wide enumerations for ammo, animation, automap, switch button position, key cards,
 * ceiling movers, cheats and movement directions.
 */
namespace ManagedDoom
{
    public enum AmmoType
    {
        Clip,
        Shell,
        Cell,
        Missile,
        /// <summary>
        /// Count equals 4, the number of ammo kinds listed before it; NoAmmo lies past it, outside
        /// any array sized by Count.
        /// </summary>
        Count,
        NoAmmo
    }

    public enum AnimationType
    {
        Always,
        Random,
        Level
    }

    public enum AutoMapState
    {
        None,
        AllMap,
        AllThings
    }

    public enum ButtonPosition
    {
        Top,
        Middle,
        Bottom
    }

    public enum CardType
    {
        BlueCard,
        YellowCard,
        RedCard,
        BlueSkull,
        YellowSkull,
        RedSkull,
        /// <summary>
        /// Count equals 6, the number of card kinds.
        /// </summary>
        Count
    }

    public enum CeilingMoveType
    {
        LowerToFloor,
        RaiseToHighest,
        LowerAndCrush,
        CrushAndRaise,
        FastCrushAndRaise,
        SilentCrushAndRaise
    }

    public enum CheatFlags
    {
        /// <summary>
        /// Powers of two, so the flags can be combined with bitwise OR.
        /// </summary>
        NoClip = 1,
        GodMode = 2,
        NoMomentum = 4
    }

    public enum Direction
    {
        East,
        Northeast,
        North,
        Northwest,
        west,
        Southwest,
        South,
        Southeast,
        /// <summary>
        /// None follows the eight compass directions, and Count is 9.
        /// </summary>
        None,
        Count
    }
}
