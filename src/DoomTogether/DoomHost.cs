using System;
using System.IO;
using ManagedDoom;
using UnityEngine;
using EventType = ManagedDoom.EventType;

namespace DoomTogether;

/// <summary>
/// One running DOOM: the engine with the Unity backends for its screen, sound, music and keys,
/// run at DOOM's 35 tics a second from the frames it is given.
/// </summary>
internal sealed class DoomHost : IDisposable
{
    /// <summary>DOOM's own options, kept in this mod's data folder.</summary>
    private const string ConfigFile = "managed-doom.cfg";
    private const double TicSeconds = 1.0 / 35;
    /// <summary>The most tics one call runs, so a long hitch doesn't run a burst.</summary>
    private const int MaxTics = 4;

    private readonly string _configPath;
    private readonly ManagedDoom.Config _config;
    private readonly UnityVideo _video;
    private readonly UnitySound _sound;
    private readonly UnityMusic? _music;
    private readonly UnityUserInput _input;
    private readonly Doom _doom;
    private double _banked;
    private bool _frozen;

    public DoomHost(string wadPath, GameObject host, bool music, Func<float> volume)
    {
        var args = new CommandLineArgs(new[] { "-iwad", wadPath });
        var folder = Settings.DataFolder();
        Directory.CreateDirectory(folder);
        _configPath = Path.Combine(folder, ConfigFile);
        _config = new ManagedDoom.Config(_configPath);
        // Read before anything is made, so a WAD that can't be read leaves nothing behind.
        var content = new GameContent(args);
        _video = new UnityVideo(_config, content);
        _sound = new UnitySound(_config, content, host, volume);
        if (music) _music = new UnityMusic(_config, content, host, volume);
        _input = new UnityUserInput(_config);
        _doom = new Doom(args, _config, content, _video, _sound, _music, _input);
    }

    /// <summary>DOOM's screen.</summary>
    public Texture2D Texture => _video.Texture;

    /// <summary>DOOM quit from its own menu.</summary>
    public bool Finished { get; private set; }

    public void RenderNow() => _video.Render(_doom, Fixed.One);

    public void Tick(float seconds)
    {
        if (_frozen || Finished) return;
        // Time past the cap is dropped rather than kept for later.
        _banked = Math.Min(_banked + seconds, MaxTics * TicSeconds);
        // The small margin keeps rounding from losing a whole tic.
        while (_banked >= TicSeconds - 1e-9)
        {
            _banked -= TicSeconds;
            if (_doom.Update() == UpdateResult.Completed)
            {
                Finished = true;
                return;
            }
        }
        RenderNow();
    }

    public void Freeze(bool frozen)
    {
        if (frozen == _frozen) return;
        _frozen = frozen;
        _sound.Freeze(frozen);
        _music?.Freeze(frozen);
    }

    public void Key(DoomKey key, bool down)
    {
        _input.SetPressed(key, down);
        _doom.PostEvent(new DoomEvent(down ? EventType.KeyDown : EventType.KeyUp, key));
    }

    /// <summary>Lets go of every held key inside DOOM too.</summary>
    public void ReleaseKeys()
    {
        foreach (var key in _input.Held()) _doom.PostEvent(new DoomEvent(EventType.KeyUp, key));
        _input.ReleaseAll();
    }

    public void Dispose()
    {
        _config.Save(_configPath);
        _music?.Dispose();
        _sound.Dispose();
        _video.Dispose();
    }
}
