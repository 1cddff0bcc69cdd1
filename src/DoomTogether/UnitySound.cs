/*
 * Plays the engine's sound effects through Unity. At construction each sfx lump is decoded into an
 * AudioClip, and the clip's early peak is stored as a priority weight. StartSound only reserves a
 * channel in the shared _infos state, trying first a channel with the same source and type, then a
 * free channel, then the lowest-priority one. Update, throttled to once per 10 ms, starts the
 * reserved sounds and refreshes volume, pan and decaying priority for the playing ones. A separate
 * UI source plays non-positional sounds, and Pause, Resume and Freeze coordinate through the
 * _paused flags.
 */
using System;
using ManagedDoom;
using ManagedDoom.Audio;
using UnityEngine;

namespace DoomTogether
{
    // Unity backend for the engine's positional sound. Sfx lumps are converted to AudioClips and played on
    // a fixed set of channels, with priority-based channel stealing, distance falloff and stereo panning.
    internal sealed class UnitySound : ISound, IDisposable
    {
        /// <summary>
        /// Number of positional channels; once all are busy, a new sound plays only if it outranks
        /// the weakest one.
        /// </summary>
        private const int ChannelCount = 8;
        /// <summary>
        /// Distance falloff in map units: Attenuator equals ClipDist minus CloseDist, so the decay
        /// runs from 1 at 160 to 0 at 1200; at 680 it is (1200 - 680) / 1040 = 0.5.
        /// </summary>
        private const float ClipDist = 1200f;
        private const float CloseDist = 160f;
        private const float Attenuator = 1040f;
        /// <summary>
        /// Scales the stereo pan, so a sound directly to one side pans to ±0.8 rather than fully
        /// into one speaker.
        /// </summary>
        private const float PanWidth = 0.8f;
        /// <summary>
        /// Per-update priority multipliers: FastDecay halves a priority after 7 updates and
        /// SlowDecay, used for diffuse sounds, after 35. Updates are at least 10 ms apart, so
        /// halving takes at least 70 ms and 350 ms.
        /// </summary>
        private static readonly float FastDecay = (float)Math.Pow(0.5, 1.0 / 7.0);
        private static readonly float SlowDecay = (float)Math.Pow(0.5, 1.0 / 35.0);

        private readonly Config _config;
        /// <summary>
        /// Extra volume factor, read on every volume computation and multiplied with
        /// _masterVolumeDecay.
        /// </summary>
        private readonly Func<float> _master;
        /// <summary>
        /// Indexed by Sfx value; an entry stays null when its lump is missing or yields no samples,
        /// and both StartSound overloads then drop that sfx.
        /// </summary>
        private AudioClip[] _clips;
        /// <summary>
        /// Peak absolute sample of each clip's first 200 ms, used as the priority weight of
        /// positional sounds.
        /// </summary>
        private readonly float[] _amplitudes;
        /// <summary>
        /// Null unless random pitch is enabled, in which case GetPitch always returns 1.
        /// </summary>
        private readonly DoomRandom _random;
        private AudioSource[] _channels;
        /// <summary>
        /// Set for the channels Pause paused. It keeps Update from treating them as finished while
        /// isPlaying is false, and it keeps Freeze(false) from resuming them.
        /// </summary>
        private readonly bool[] _paused;
        private readonly ChannelInfo[] _infos;
        private AudioSource _uiChannel;
        /// <summary>
        /// Sfx queued for the UI source by StartSound(Sfx); Update plays it and resets this to
        /// NONE.
        /// </summary>
        private Sfx _uiReserved;
        private Mobj _listener;
        /// <summary>
        /// Config sound volume divided by MaxVolume, from 0 to 1; for example, volume 12 gives 0.8.
        /// </summary>
        private float _masterVolumeDecay;
        private float _lastUpdate = -1f;   // <0 forces the first update immediately

        public UnitySound(Config config, GameContent content, GameObject host, Func<float> master)
        {
            _config = config;
            _master = master;
            // Brings a stored volume outside 0 to 15 back into range before it becomes the 0-to-1
            // factor.
            config.audio_soundvolume = Mathf.Clamp(config.audio_soundvolume, 0, MaxVolume);
            _clips = new AudioClip[DoomInfo.SfxNames.Length];
            _amplitudes = new float[DoomInfo.SfxNames.Length];
            if (config.audio_randompitch)
            {
                _random = new DoomRandom();
            }
            for (int i = 0; i < DoomInfo.SfxNames.Length; i++)
            {
                // Lump name is DS followed by the upper-cased sfx name.
                var lump = "DS" + DoomInfo.SfxNames[i].ToString().ToUpper();
                if (content.Wad.GetLumpNumber(lump) == -1)
                {
                    continue;
                }
                var samples = GetSamples(content.Wad, lump, out var sampleRate);
                if (samples == null || samples.Length == 0)
                {
                    continue;
                }
                var clip = AudioClip.Create(lump, samples.Length, 1, sampleRate, false);
                clip.SetData(samples, 0);
                // runtime-only asset: hidden and never saved
                clip.hideFlags = HideFlags.HideAndDontSave;
                _clips[i] = clip;
                _amplitudes[i] = GetAmplitude(samples, sampleRate);
            }
            _channels = new AudioSource[ChannelCount];
            _paused = new bool[ChannelCount];
            _infos = new ChannelInfo[ChannelCount];
            for (int i = 0; i < ChannelCount; i++)
            {
                // All sources live on the same host object: one per channel plus the UI source.
                _channels[i] = NewSource(host);
                _infos[i] = new ChannelInfo();
            }
            _uiChannel = NewSource(host);
            _uiReserved = Sfx.NONE;
            _masterVolumeDecay = (float)config.audio_soundvolume / MaxVolume;
        }

        // one AudioSource per logical channel; spatialBlend 0 because we do our own panning
        private static AudioSource NewSource(GameObject host)
        {
            var source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0f;
            source.dopplerLevel = 0f;
            return source;
        }

        // Converts an 8-bit unsigned DMX sfx lump into float samples in [-1, 1]. The sample count in the
        // header is clamped to the real lump size.
        private static float[] GetSamples(Wad wad, string name, out int sampleRate)
        {
            byte[] data = wad.ReadLump(name);
            sampleRate = -1;
            if (data.Length < 8)
            {
                return null;
            }
            // Header layout: bytes 2-3 hold the sample rate, bytes 4-7 the sample count, and
            // samples start at byte 8. A lump shorter than the header returns null with sampleRate
            // -1.
            sampleRate = BitConverter.ToUInt16(data, 2);
            int pcmLen = BitConverter.ToInt32(data, 4);
            int pcmStart = 8;
            // DMX sfx are padded with 16 copies of the first and last sample; skip them when present.
            if (ContainsDmxPadding(data))
            {
                pcmStart += 16;
                // Subtracting 32 drops the 16 padding samples at each end.
                pcmLen -= 32;
            }
            pcmLen = Math.Min(pcmLen, data.Length - pcmStart);
            if (pcmLen <= 0 || sampleRate <= 0)
            {
                return null;
            }
            var samples = new float[pcmLen];
            for (int i = 0; i < pcmLen; i++)
            {
                // Unsigned bytes are centered on 128: 0 gives -1, 128 gives 0 and 255 gives
                // 0.9921875.
                samples[i] = (data[pcmStart + i] - 128) / 128f;
            }
            return samples;
        }

        // True when the first 16 and the last 16 samples of the lump are each held constant.
        private static bool ContainsDmxPadding(byte[] data)
        {
            int pcmLen = BitConverter.ToInt32(data, 4);
            // The padding is checked only when the header length is at least 32 and fits in the
            // lump; a truncated lump counts as unpadded.
            if (pcmLen < 32 || 8 + pcmLen > data.Length)
            {
                return false;
            }
            byte first = data[8];
            for (int i = 1; i < 16; i++)
            {
                if (data[8 + i] != first)
                {
                    return false;
                }
            }
            // The last sample sits at 8 + pcmLen - 1, and the loop compares the 15 bytes before it
            // against it.
            byte last = data[8 + pcmLen - 1];
            for (int i = 1; i < 16; i++)
            {
                if (data[8 + pcmLen - i - 1] != last)
                {
                    return false;
                }
            }
            return true;
        }

        
        /// <summary>
        /// Peak absolute sample over the first sampleRate / 5 samples (200 ms), or over the whole
        /// clip if it is shorter; at 11025 Hz that is the first 2205 samples. Louder starts rank
        /// higher when channels are stolen.
        /// </summary>
        private static float GetAmplitude(float[] samples, int sampleRate)
        {
            float amp = 0f;
            int max = Math.Min(sampleRate / 5, samples.Length);
            for (int i = 0; i < max; i++)
            {
                amp = Math.Max(amp, Math.Abs(samples[i]));
            }
            return amp;
        }

        /// <summary>
        /// Positional sounds are dropped while no listener is set, and Reset clears it.
        /// </summary>
        public void SetListener(Mobj listener)
        {
            _listener = listener;
        }

        // channel parameters and reserved starts are processed at most every 10 ms
        public void Update()
        {
            float now = Time.unscaledTime;
            // The throttle uses unscaled time, so it still runs when Unity's time scale changes.
            if (now - _lastUpdate < 0.01f && _lastUpdate >= 0f)
            {
                return;
            }
            _lastUpdate = now;
            for (int i = 0; i < _infos.Length; i++)
            {
                var info = _infos[i];
                var source = _channels[i];
                if (info.Playing != Sfx.NONE)
                {
                    // A channel paused by Pause reports isPlaying false but is kept alive here.
                    if (source.isPlaying || _paused[i])
                    {
                        info.Priority *= info.Type == SfxType.Diffuse ? SlowDecay : FastDecay;
                        // Refreshed on every update because the listener and the source may have
                        // moved.
                        SetParam(source, info);
                    }
                    else
                    {
                        info.Playing = Sfx.NONE;
                        // Source is kept when a new sound is already reserved on this channel,
                        // because SetParam below still needs its position.
                        if (info.Reserved == Sfx.NONE)
                        {
                            info.Source = null;
                        }
                    }
                }
                // Reservations from StartSound start here, so several requests for one channel
                // within the same 10 ms collapse to the last one.
                if (info.Reserved != Sfx.NONE)
                {
                    if (info.Playing != Sfx.NONE)
                    {
                        source.Stop();
                    }
                    _paused[i] = false;
                    source.clip = _clips[(int)info.Reserved];
                    SetParam(source, info);
                    // Pitch is chosen once per start and not touched by later refreshes.
                    source.pitch = GetPitch(info.Type, info.Reserved);
                    source.Play();
                    info.Playing = info.Reserved;
                    info.Reserved = Sfx.NONE;
                }
            }
            // The UI source always plays centered, at the config and master volume, and cuts off
            // its previous sound.
            if (_uiReserved != Sfx.NONE)
            {
                _uiChannel.Stop();
                _uiChannel.panStereo = 0f;
                _uiChannel.volume = _masterVolumeDecay * _master();
                _uiChannel.clip = _clips[(int)_uiReserved];
                _uiChannel.Play();
                _uiReserved = Sfx.NONE;
            }
        }

        public void StartSound(Sfx sfx)
        {
            // Non-positional request; only the last one before an update is played.
            if (_clips[(int)sfx] == null)
            {
                return;
            }
            _uiReserved = sfx;
        }

        public void StartSound(Mobj mobj, Sfx sfx, SfxType type)
        {
            // Default volume 100, which SetParam's 0.01 factor turns into full volume.
            StartSound(mobj, sfx, type, 100);
        }

        public void StartSound(Mobj mobj, Sfx sfx, SfxType type, int volume)
        {
            // The position of mobj is read below for every type, including diffuse, so mobj must
            // be non-null.
            if (_clips[(int)sfx] == null || _listener == null)
            {
                return;
            }
            float dx = (mobj.X - _listener.X).ToFloat();
            float dy = (mobj.Y - _listener.Y).ToFloat();
            float dist = MathF.Sqrt(dx * dx + dy * dy);
            // Diffuse sounds rank by volume alone; others rank by amplitude times distance decay
            // times volume. For example, amplitude 0.5 at distance 680 with volume 100 gives 0.5 *
            // 0.5 * 100 = 25, and anything beyond 1200 units gives 0.
            float priority = type == SfxType.Diffuse
                ? volume
                : _amplitudes[(int)sfx] * GetDistanceDecay(dist) * volume;

            // First choice: a channel already holding this source and type, so an object replaces
            // its own sound of that type instead of layering a second one.
            for (int i = 0; i < _infos.Length; i++)
            {
                var info = _infos[i];
                if (info.Source == mobj && info.Type == type)
                {
                    info.Reserved = sfx;
                    info.Priority = priority;
                    info.Volume = volume;
                    return;
                }
            }

            // Second choice: a channel with nothing playing or queued.
            for (int i = 0; i < _infos.Length; i++)
            {
                var info = _infos[i];
                if (info.Reserved == Sfx.NONE && info.Playing == Sfx.NONE)
                {
                    info.Reserved = sfx;
                    info.Priority = priority;
                    info.Source = mobj;
                    info.Type = type;
                    info.Volume = volume;
                    return;
                }
            }

            // Last choice: steal the lowest-priority channel if the new sound is at least as
            // strong, with ties going to the lowest index. Otherwise the request is dropped.
            float lowest = float.MaxValue;
            int lowestIndex = -1;
            for (int i = 0; i < _infos.Length; i++)
            {
                if (_infos[i].Priority < lowest)
                {
                    lowest = _infos[i].Priority;
                    lowestIndex = i;
                }
            }
            if (lowestIndex >= 0 && priority >= lowest)
            {
                var info = _infos[lowestIndex];
                info.Reserved = sfx;
                info.Priority = priority;
                info.Source = mobj;
                info.Type = type;
                info.Volume = volume;
            }
        }

        // detaches the source, keeping its last position so the sound fades out where it was
        public void StopSound(Mobj mobj)
        {
            // Affects every channel of this mobj. Afterwards a new sound from the same mobj takes
            // another channel instead of reusing these. The volume uses integer division, so 100
            // becomes 20.
            for (int i = 0; i < _infos.Length; i++)
            {
                var info = _infos[i];
                if (info.Source == mobj)
                {
                    info.LastX = info.Source.X;
                    info.LastY = info.Source.Y;
                    info.Source = null;
                    info.Volume /= 5;
                }
            }
        }

        public void Reset()
        {
            // Random pitch state restarts and every channel is stopped and emptied; the UI source
            // is not stopped.
            _random?.Clear();
            for (int i = 0; i < _infos.Length; i++)
            {
                _channels[i].Stop();
                _paused[i] = false;
                _infos[i].Clear();
            }
            _listener = null;
        }

        public void Pause()
        {
            // Shorter sounds keep playing and finish on their own, after which Update frees their
            // channels.
            for (int i = 0; i < _channels.Length; i++)
            {
                var source = _channels[i];
                // only sounds with more than 200 ms left are paused
                if (source.isPlaying && source.clip != null && source.clip.length - source.time > 0.2f)
                {
                    source.Pause();
                    _paused[i] = true;
                }
            }
        }

        public void Resume()
        {
            for (int i = 0; i < _channels.Length; i++)
            {
                if (_paused[i])
                {
                    _channels[i].UnPause();
                    _paused[i] = false;
                }
            }
        }

        public void Freeze(bool frozen)
        {
            // Freezing pauses everything without touching _paused; unfreezing skips the channels
            // Pause holds and leaves them for Resume.
            for (int i = 0; i < _channels.Length; i++)
            {
                if (frozen)
                {
                    _channels[i].Pause();
                }
                else if (!_paused[i])
                {
                    _channels[i].UnPause();
                }
            }
            if (frozen)
            {
                _uiChannel.Pause();
            }
            else
            {
                _uiChannel.UnPause();
            }
        }

        /// <summary>
        /// Volume is 0.01 * _masterVolumeDecay * info.Volume * master factor, times the distance
        /// decay for positional sounds. Full config volume, volume 100 and master 1 therefore give
        /// 1.
        /// </summary>
        private void SetParam(AudioSource source, ChannelInfo info)
        {
            float volume = _master();
            if (info.Type == SfxType.Diffuse || _listener == null)
            {
                source.panStereo = 0f;
                source.volume = 0.01f * _masterVolumeDecay * info.Volume * volume;
                return;
            }
            // A detached channel uses the position saved by StopSound.
            Fixed adx = info.Source == null ? info.LastX : info.Source.X;
            Fixed ady = info.Source == null ? info.LastY : info.Source.Y;
            float x = (adx - _listener.X).ToFloat();
            float y = (ady - _listener.Y).ToFloat();

            // within 16 map units: full volume, centered
            if (Math.Abs(x) < 16f && Math.Abs(y) < 16f)
            {
                source.panStereo = 0f;
                source.volume = 0.01f * _masterVolumeDecay * info.Volume * volume;
                return;
            }

            float dist = MathF.Sqrt(x * x + y * y);
            // Angle of the source relative to the listener's facing. A source straight ahead gives
            // pan 0, one 90 degrees to the left gives -0.8, and one to the right gives +0.8.
            float angle = MathF.Atan2(y, x) - (float)_listener.Angle.ToRadian();
            source.panStereo = Mathf.Clamp(-MathF.Sin(angle) * PanWidth, -1f, 1f);
            source.volume = 0.01f * _masterVolumeDecay * GetDistanceDecay(dist) * info.Volume * volume;
        }

        // full volume up to CloseDist, then a linear falloff to silence at ClipDist
        private static float GetDistanceDecay(float dist)
        {
            if (dist < CloseDist)
            {
                return 1f;
            }
            return Math.Max((ClipDist - dist) / Attenuator, 0f);
        }

        private float GetPitch(SfxType type, Sfx sfx)
        {
            // no pitch offset for menu/item sounds (always played at correct pitch)
            if (_random == null || sfx == Sfx.ITEMUP || sfx == Sfx.TINK || sfx == Sfx.RADIO)
            {
                return 1f;
            }
            // The offset scales by (n - 128) / 128 of the random value n. At n = 0 that gives
            // 0.975 for normal sounds and 0.925 for voice sounds; at n = 128 it gives 1.
            if (type != SfxType.Voice)
            {
                return 1f + 0.025f * (_random.Next() - 128) / 128f;
            }
            return 1f + 0.075f * (_random.Next() - 128) / 128f;
        }

        public int MaxVolume
        {
            // Top of the config sound volume scale; the constructor clamps to it.
            get { return 15; }
        }

        public int Volume
        {
            get
            {
                return _config.audio_soundvolume;
            }
            set
            {
                // The setter does not clamp, and the new factor takes effect from the next
                // SetParam or UI start.
                _config.audio_soundvolume = value;
                _masterVolumeDecay = (float)_config.audio_soundvolume / MaxVolume;
            }
        }

        /// <summary>
        /// State of one logical channel. A sound moves from Reserved to Playing in Update, and
        /// Priority decays while it plays.
        /// </summary>
        private sealed class ChannelInfo
        {
            public Sfx Reserved;       // Sfx.NONE when nothing queued
            public Sfx Playing;        // Sfx.NONE when nothing playing
            /// <summary>
            /// Compared when stealing a channel.
            /// </summary>
            public float Priority;
            /// <summary>
            /// Null when the channel is free or detached; LastX and LastY then give the position.
            /// </summary>
            public Mobj Source;
            public SfxType Type;
            public int Volume;
            public Fixed LastX;        // last position of a stopped source
            public Fixed LastY;

            public ChannelInfo()
            {
                Clear();
            }

            public void Clear()
            {
                Reserved = Sfx.NONE;
                Playing = Sfx.NONE;
                Priority = 0f;
                Source = null;
                Type = SfxType.Diffuse;
                Volume = 0;
                LastX = Fixed.Zero;
                LastY = Fixed.Zero;
            }
        }

        public void Dispose()
        {
            // Stops and destroys every source and clip and drops the references, so a second call
            // does nothing.
            if (_channels != null)
            {
                foreach (var source in _channels)
                {
                    if (source != null)
                    {
                        source.Stop();
                        UnityEngine.Object.Destroy(source);
                    }
                }
                _channels = null;
            }
            if (_uiChannel != null)
            {
                _uiChannel.Stop();
                UnityEngine.Object.Destroy(_uiChannel);
                _uiChannel = null;
            }
            if (_clips != null)
            {
                foreach (var clip in _clips)
                {
                    if (clip != null)
                    {
                        UnityEngine.Object.Destroy(clip);
                    }
                }
                _clips = null;
            }
        }
    }
}
