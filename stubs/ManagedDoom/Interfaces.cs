// Stand-in for the DOOM engine ManagedDoom (a host that isn't rebuilt here): the interfaces through
// which the engine calls the plug-in's video, sound, music and input.
namespace ManagedDoom.Video
{
    public interface IVideo
    {
        void Render(Doom doom, Fixed frameFrac);
        void InitializeWipe();
        bool HasFocus();
        int MaxWindowSize { get; }
        int WindowSize { get; set; }
        bool DisplayMessage { get; set; }
        int MaxGammaCorrectionLevel { get; }
        int GammaCorrectionLevel { get; set; }
        int WipeBandCount { get; }
        int WipeHeight { get; }
    }
}

namespace ManagedDoom.Audio
{
    public interface ISound
    {
        void SetListener(Mobj listener);
        void Update();
        void StartSound(Sfx sfx);
        void StartSound(Mobj mobj, Sfx sfx, SfxType type);
        void StartSound(Mobj mobj, Sfx sfx, SfxType type, int volume);
        void StopSound(Mobj mobj);
        void Reset();
        void Pause();
        void Resume();
        int MaxVolume { get; }
        int Volume { get; set; }
    }

    public interface IMusic
    {
        void StartMusic(Bgm bgm, bool loop);
        int MaxVolume { get; }
        int Volume { get; set; }
    }
}

namespace ManagedDoom.UserInput
{
    public interface IUserInput
    {
        void BuildTicCmd(TicCmd cmd);
        void Reset();
        void GrabMouse();
        void ReleaseMouse();
        int MaxMouseSensitivity { get; }
        int MouseSensitivity { get; set; }
    }
}
