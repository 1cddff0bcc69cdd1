/*
 * Turns held keys into engine tic commands. SetPressed adds or removes keys in a set. BuildTicCmd
 * reads that set through the config bindings and fills a cleared TicCmd with movement, turning,
 * buttons and a weapon choice. A turn counter kept between calls gives slow turning for the first
 * calls in which a turn key is held. Keys is a fixed table from Unity key codes to engine keys.
 */
using System.Collections.Generic;
using ManagedDoom;
using ManagedDoom.UserInput;

using UnityEngine;

namespace DoomTogether
{
    // Unity backend for engine input. Key state is set through SetPressed; BuildTicCmd turns the held keys
    // into a TicCmd using the engine's movement constants and key bindings.
    internal sealed class UnityUserInput : IUserInput
    {
        // Unity KeyCode -> engine DoomKey, built once.
        public static readonly KeyValuePair<KeyCode, DoomKey>[] Keys = BuildKeys();

        private readonly Config _config;
        /// <summary>
        /// Adding a key that is already held, or removing one that is not, changes nothing.
        /// </summary>
        private readonly HashSet<DoomKey> _pressed = new HashSet<DoomKey>();
        /// <summary>
        /// Scratch flags for Num1 to Num7, rewritten on each BuildTicCmd.
        /// </summary>
        private readonly bool[] _weaponKeys = new bool[7];
        private int _turnHeld;        // tics of continuous turning (slow-turn acceleration)

        public UnityUserInput(Config config)
        {
            _config = config;
        }

        public void SetPressed(DoomKey key, bool down)
        {
            if (down)
            {
                _pressed.Add(key);
            }
            else
            {
                _pressed.Remove(key);
            }
        }

        // keys currently held
        public List<DoomKey> Held()
        {
            // Returns a copy, so the caller may keep or iterate it while keys change.
            return new List<DoomKey>(_pressed);
        }

        public void ReleaseAll()
        {
            _pressed.Clear();
        }

        public void BuildTicCmd(TicCmd cmd)
        {
            bool forward = IsPressed(_config.key_forward);
            bool backward = IsPressed(_config.key_backward);
            bool strafeLeft = IsPressed(_config.key_strafeleft);
            bool strafeRight = IsPressed(_config.key_straferight);
            bool turnLeft = IsPressed(_config.key_turnleft);
            bool turnRight = IsPressed(_config.key_turnright);
            bool fire = IsPressed(_config.key_fire);
            bool use = IsPressed(_config.key_use);
            bool run = IsPressed(_config.key_run);
            bool strafe = IsPressed(_config.key_strafe);

            // number keys 1-7 select weapons; the first one held wins
            _weaponKeys[0] = _pressed.Contains(DoomKey.Num1);
            _weaponKeys[1] = _pressed.Contains(DoomKey.Num2);
            _weaponKeys[2] = _pressed.Contains(DoomKey.Num3);
            _weaponKeys[3] = _pressed.Contains(DoomKey.Num4);
            _weaponKeys[4] = _pressed.Contains(DoomKey.Num5);
            _weaponKeys[5] = _pressed.Contains(DoomKey.Num6);
            _weaponKeys[6] = _pressed.Contains(DoomKey.Num7);

            cmd.Clear();

            // Index into the engine's movement tables: 0 walks and 1 runs. With always-run on,
            // holding run flips back to walking.
            int speed = run ? 1 : 0;
            int forwardMove = 0;
            int sideMove = 0;

            if (_config.game_alwaysrun)
            {
                speed = 1 - speed;
            }

            // continuous turning ramps up to full turn speed after SlowTurnTics
            _turnHeld = (turnLeft || turnRight) ? _turnHeld + 1 : 0;
            // Index 2 is the slow-turn entry of AngleTurn. It is used while a turn key has been
            // held for fewer than SlowTurnTics calls, and releasing both turn keys resets the
            // count.
            int turnSpeed = _turnHeld < PlayerBehavior.SlowTurnTics ? 2 : speed;

            // With the strafe key held, the turn keys move sideways instead of turning. Combined
            // with a strafe key, both amounts add up before the clamp.
            if (strafe)
            {
                if (turnRight)
                {
                    sideMove += PlayerBehavior.SideMove[speed];
                }
                if (turnLeft)
                {
                    sideMove -= PlayerBehavior.SideMove[speed];
                }
            }
            else
            {
                if (turnRight)
                {
                    // Right lowers AngleTurn and left raises it, so holding both cancels out.
                    cmd.AngleTurn = (short)(cmd.AngleTurn - PlayerBehavior.AngleTurn[turnSpeed]);
                }
                if (turnLeft)
                {
                    cmd.AngleTurn = (short)(cmd.AngleTurn + PlayerBehavior.AngleTurn[turnSpeed]);
                }
            }

            // Opposite keys cancel: forward and backward together leave forwardMove at 0.
            if (forward)
            {
                forwardMove += PlayerBehavior.ForwardMove[speed];
            }
            if (backward)
            {
                forwardMove -= PlayerBehavior.ForwardMove[speed];
            }
            if (strafeLeft)
            {
                sideMove -= PlayerBehavior.SideMove[speed];
            }
            if (strafeRight)
            {
                sideMove += PlayerBehavior.SideMove[speed];
            }
            if (fire)
            {
                cmd.Buttons |= TicCmdButtons.Attack;
            }
            if (use)
            {
                cmd.Buttons |= TicCmdButtons.Use;
            }

            for (int i = 0; i < _weaponKeys.Length; i++)
            {
                if (!_weaponKeys[i])
                {
                    continue;
                }
                cmd.Buttons |= TicCmdButtons.Change;
                // Key Num(i+1) puts i into the weapon bits, so Num1 gives 0 and Num7 gives 6;
                // lower numbers win when several are held.
                cmd.Buttons |= (byte)(i << TicCmdButtons.WeaponShift);
                break;
            }

            // Clamped to ±MaxMove before being added to the cleared command, which then holds
            // exactly these values.
            forwardMove = Mathf.Clamp(forwardMove, -PlayerBehavior.MaxMove, PlayerBehavior.MaxMove);
            sideMove = Mathf.Clamp(sideMove, -PlayerBehavior.MaxMove, PlayerBehavior.MaxMove);
            cmd.ForwardMove = (sbyte)(cmd.ForwardMove + forwardMove);
            cmd.SideMove = (sbyte)(cmd.SideMove + sideMove);
        }

        private bool IsPressed(KeyBinding binding)
        {
            // True when any key bound to the action is held.
            foreach (DoomKey key in binding.Keys)
            {
                if (_pressed.Contains(key))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing; held keys and the turn counter are kept.
        /// </summary>
        public void Reset()
        {
        }

        /// <summary>
        /// The mouse methods do nothing, and BuildTicCmd reads no mouse input.
        /// </summary>
        public void GrabMouse()
        {
        }

        public void ReleaseMouse()
        {
        }

        public int MaxMouseSensitivity
        {
            get { return 15; }
        }

        public int MouseSensitivity
        {
            get
            {
                return _config.mouse_sensitivity;
            }
            set
            {
                // Stored without clamping to MaxMouseSensitivity.
                _config.mouse_sensitivity = value;
            }
        }

        private static KeyValuePair<KeyCode, DoomKey>[] BuildKeys()
        {
            var keys = new List<KeyValuePair<KeyCode, DoomKey>>();
            // Letters and digits rely on contiguous KeyCode and DoomKey ranges, so KeyCode.A + 2
            // maps to DoomKey.A + 2. Return and KeypadEnter both map to Enter, so the table is not
            // one-to-one in reverse.
            for (int i = 0; i < 26; i++)
            {
                Map(KeyCode.A + i, DoomKey.A + i, keys);
            }
            for (int i = 0; i < 10; i++)
            {
                Map(KeyCode.Alpha0 + i, DoomKey.Num0 + i, keys);
                Map(KeyCode.Keypad0 + i, DoomKey.Numpad0 + i, keys);
            }
            Map(KeyCode.Escape, DoomKey.Escape, keys);
            Map(KeyCode.LeftControl, DoomKey.LControl, keys);
            Map(KeyCode.RightControl, DoomKey.RControl, keys);
            Map(KeyCode.LeftShift, DoomKey.LShift, keys);
            Map(KeyCode.RightShift, DoomKey.RShift, keys);
            Map(KeyCode.LeftAlt, DoomKey.LAlt, keys);
            Map(KeyCode.RightAlt, DoomKey.RAlt, keys);
            Map(KeyCode.LeftBracket, DoomKey.LBracket, keys);
            Map(KeyCode.RightBracket, DoomKey.RBracket, keys);
            Map(KeyCode.Semicolon, DoomKey.Semicolon, keys);
            Map(KeyCode.Comma, DoomKey.Comma, keys);
            Map(KeyCode.Period, DoomKey.Period, keys);
            Map(KeyCode.Quote, DoomKey.Quote, keys);
            Map(KeyCode.Slash, DoomKey.Slash, keys);
            Map(KeyCode.Backslash, DoomKey.Backslash, keys);
            Map(KeyCode.BackQuote, DoomKey.Tilde, keys);
            Map(KeyCode.Equals, DoomKey.Equal, keys);
            Map(KeyCode.Minus, DoomKey.Hyphen, keys);
            Map(KeyCode.Space, DoomKey.Space, keys);
            Map(KeyCode.Return, DoomKey.Enter, keys);
            Map(KeyCode.KeypadEnter, DoomKey.Enter, keys);
            Map(KeyCode.Backspace, DoomKey.Backspace, keys);
            Map(KeyCode.Tab, DoomKey.Tab, keys);
            Map(KeyCode.PageUp, DoomKey.PageUp, keys);
            Map(KeyCode.PageDown, DoomKey.PageDown, keys);
            Map(KeyCode.End, DoomKey.End, keys);
            Map(KeyCode.Home, DoomKey.Home, keys);
            Map(KeyCode.Insert, DoomKey.Insert, keys);
            Map(KeyCode.Delete, DoomKey.Delete, keys);
            Map(KeyCode.KeypadPlus, DoomKey.Add, keys);
            Map(KeyCode.KeypadMinus, DoomKey.Subtract, keys);
            Map(KeyCode.KeypadMultiply, DoomKey.Multiply, keys);
            Map(KeyCode.KeypadDivide, DoomKey.Divide, keys);
            Map(KeyCode.LeftArrow, DoomKey.Left, keys);
            Map(KeyCode.RightArrow, DoomKey.Right, keys);
            Map(KeyCode.UpArrow, DoomKey.Up, keys);
            Map(KeyCode.DownArrow, DoomKey.Down, keys);
            Map(KeyCode.Pause, DoomKey.Pause, keys);
            return keys.ToArray();
        }

        private static void Map(KeyCode unity, DoomKey doom, List<KeyValuePair<KeyCode, DoomKey>> keys)
        {
            keys.Add(new KeyValuePair<KeyCode, DoomKey>(unity, doom));
        }
    }
}
