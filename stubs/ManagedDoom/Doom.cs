// Stand-in for the DOOM engine ManagedDoom (a host that isn't rebuilt here): a plain engine with a
// title screen, a menu of New Game and Quit Game, and a player on an empty floor, calling the
// plug-in's sound, music and input as the engine does.
using System;
using System.Collections.Generic;
using ManagedDoom.Audio;
using ManagedDoom.UserInput;
using ManagedDoom.Video;

namespace ManagedDoom
{
    public sealed class Doom
    {
        private readonly ISound _sound;
        private readonly IMusic _music;
        private readonly IUserInput _userInput;
        private readonly bool _commercial;
        private readonly List<DoomEvent> _events = new List<DoomEvent>();
        private readonly TicCmd _cmd = new TicCmd();
        private bool _started, _quitPrompt, _quit, _paused;
        private int _refire;

        /// <summary>
        /// The args, config and video go unused here, unlike ManagedDoom, whose engine builds its
        /// menus, options and game from them.
        /// </summary>
        public Doom(CommandLineArgs args, Config config, GameContent content, IVideo video, ISound sound, IMusic music, IUserInput userInput)
        {
            _sound = sound;
            _music = music;
            _userInput = userInput;
            // DOOM II style IWADs have MAP01.
            _commercial = content.Wad.GetLumpNumber("MAP01") != -1;
        }

        public bool MenuActive { get; private set; }
        public int MenuItem { get; private set; }
        /// <summary>Null on the title screen.</summary>
        public Mobj Player { get; private set; }

        public void PostEvent(DoomEvent e) => _events.Add(e);

        /// <summary>One tic.</summary>
        public UpdateResult Update()
        {
            if (_quit) return UpdateResult.Completed;
            if (!_started)
            {
                _started = true;
                _music?.StartMusic(_commercial ? Bgm.DM2TTL : Bgm.INTRO, true);
            }
            foreach (var e in _events) if (e.Type == EventType.KeyDown) KeyDown(e.Key);
            _events.Clear();
            if (_quit) return UpdateResult.Completed;

            // The player turns and slides straight from the tic command, with no map, collision,
            // friction or momentum as in the engine.
            if (Player != null && !MenuActive && !_paused)
            {
                _userInput.BuildTicCmd(_cmd);
                Player.Angle += new Angle((uint)(_cmd.AngleTurn << 16));
                var angle = Player.Angle.ToRadian();
                // A quarter of a map unit a tic for each unit of move.
                var forward = _cmd.ForwardMove / 4.0;
                var side = _cmd.SideMove / 4.0;
                Player.X += Fixed.FromDouble(forward * Math.Cos(angle) + side * Math.Sin(angle));
                Player.Y += Fixed.FromDouble(forward * Math.Sin(angle) - side * Math.Cos(angle));
                if (_refire > 0) _refire--;
                if ((_cmd.Buttons & TicCmdButtons.Attack) != 0 && _refire == 0)
                {
                    // The pistol sounds at most once every 14 tics, with no weapon states or ammo
                    // as in the engine.
                    _sound.StartSound(Player, Sfx.PISTOL, SfxType.Weapon);
                    _refire = 14;
                }
            }
            _sound.Update();
            return UpdateResult.None;
        }

        private void KeyDown(DoomKey key)
        {
            if (_quitPrompt)
            {
                if (key == DoomKey.Y) _quit = true;
                else if (key == DoomKey.N || key == DoomKey.Escape) _quitPrompt = false;
                return;
            }
            if (key == DoomKey.Pause)
            {
                _paused = !_paused;
                if (_paused) _sound.Pause();
                else _sound.Resume();
                return;
            }
            if (key == DoomKey.Escape)
            {
                MenuActive = !MenuActive;
                MenuItem = 0;
                _sound.StartSound(MenuActive ? Sfx.SWTCHN : Sfx.SWTCHX);
                return;
            }
            if (!MenuActive) return;
            if (key == DoomKey.Up || key == DoomKey.Down)
            {
                MenuItem = 1 - MenuItem;
                _sound.StartSound(Sfx.PSTOP);
            }
            else if (key == DoomKey.Enter)
            {
                _sound.StartSound(Sfx.PISTOL);
                if (MenuItem == 1)
                {
                    _quitPrompt = true;
                    return;
                }
                MenuActive = false;
                Player = new Mobj { Angle = Angle.Ang90 };
                _music?.StartMusic(_commercial ? Bgm.RUNNIN : Bgm.E1M1, true);
                _sound.SetListener(Player);
            }
        }
    }
}
