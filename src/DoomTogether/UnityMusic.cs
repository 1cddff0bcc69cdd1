using System;
using System.IO;
using ManagedDoom;
using ManagedDoom.Audio;
using MeltySynth;
using UnityEngine;

namespace DoomTogether;

/// <summary>
/// DOOM's music, rendered from the WAD's own MUS or MIDI tracks with MeltySynth and a
/// General MIDI sound font. A silent clip is looped on an audio source, and the filter on
/// that source writes the synthesizer's output over it.
/// </summary>
internal sealed class UnityMusic : IMusic, IDisposable
{
    /// <summary>The sound font's file name, next to the plugin's DLL.</summary>
    public const string SoundFontFile = "TimGM6mb.sf2";

    /// <summary>
    /// Parsed once per process: every driver built afterwards shares it.
    /// </summary>
    private static SoundFont? _soundFont;

    private readonly ManagedDoom.Config _config;
    private readonly Wad _wad;
    private readonly int _sampleRate;
    private GameObject? _object;
    private MusicFilter? _filter;
    /// <summary>
    /// The track last asked for. A repeat request for it is ignored.
    /// </summary>
    private Bgm _current;

    /// <summary>DOOM's music volume goes from 0 to 15.</summary>
    public int MaxVolume => 15;

    /// <summary>
    /// Reads and writes DOOM's configuration directly. The filter reads the same value on every
    /// buffer, so a change is heard at the next one.
    /// </summary>
    public int Volume
    {
        get => _config.audio_musicvolume;
        set => _config.audio_musicvolume = value;
    }

    public UnityMusic(ManagedDoom.Config config, GameContent content, GameObject host, Func<float> master)
    {
        _config = config;
        _wad = content.Wad;
        // Clamped because the filter divides by MaxVolume and multiplies by this value; a stored
        // 20 would push the gain above 2.
        config.audio_musicvolume = Mathf.Clamp(config.audio_musicvolume, 0, MaxVolume);

        // Read once, from the plugin's folder.
        if (_soundFont == null) _soundFont = new SoundFont(Path.Combine(Plugin.ModFolder, SoundFontFile));
        // The synthesizer runs at the mixer's rate, or the music would play at the wrong pitch and
        // speed.
        _sampleRate = AudioSettings.outputSampleRate;

        // One synthesizer block per step of the MUS clock; reverb and chorus follow
        // DOOM's own setting.
        var settings = new SynthesizerSettings(_sampleRate);
        // At 48000 Hz a block is 342 samples; at 44100 Hz it is 315.
        settings.BlockSize = MusDecoder.BlockLength(_sampleRate);
        settings.EnableReverbAndChorus = config.audio_musiceffect;
        var synthesizer = new Synthesizer(_soundFont, settings);

        // A child of the host, kept out of the scene's hierarchy.
        _object = new GameObject("DoomTogether Music");
        _object.hideFlags = HideFlags.HideAndDontSave;
        // Parented so that destroying the host destroys the music too; false keeps the local
        // transform as it is.
        _object.transform.SetParent(host.transform, false);
        var source = _object.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = true;
        // Fully 2D, so the music doesn't depend on where the listener is.
        source.spatialBlend = 0f;

        // One silent second played forever: the filter below writes the music over it.
        source.clip = AudioClip.Create("DoomTogether Silence", _sampleRate, 2, _sampleRate, false);
        source.clip.hideFlags = HideFlags.HideAndDontSave;
        // Unity only calls the filter while its source plays, which is why the silent clip loops.
        _filter = _object.AddComponent<MusicFilter>();

        // Setup runs before Play, so the filter has its synthesizer before the source starts;
        // until then the null check leaves buffers untouched.
        _filter.Setup(synthesizer, config, MaxVolume, master);
        source.Play();
    }

    /// <summary>IMusic's StartMusic: the WAD's own lump, one decoder per format.</summary>
    public void StartMusic(Bgm bgm, bool loop)
    {
        // The request is recorded before decoding, so a track that failed isn't tried again on a
        // repeat request. After Dispose nothing plays.
        if (bgm == _current || _filter == null) return;
        _current = bgm;
        IDecoder? decoder = null;
        try
        {
            var name = $"D_{DoomInfo.BgmNames[(int)bgm].ToString().ToUpper()}";
            // Lump names are D_ followed by the upper-cased track name. A missing lump leaves the
            // decoder null, which the filter plays as silence.
            if (_wad.GetLumpNumber(name) != -1) decoder = ReadData(_wad.ReadLump(name), loop);
        }
        catch (Exception error)
        {
            // Only errors while building the decoder land here; errors while rendering are handled
            // on the audio thread.
            Plugin.Log.LogWarning($"Couldn't play DOOM's music track {bgm}: {error.Message}");
        }
        // Called even when decoding failed, so the previous track stops instead of playing on.
        _filter.SetDecoder(decoder);
    }

    /// <summary>A decoder for the track, chosen by its header.</summary>
    private IDecoder ReadData(byte[] data, bool loop)
    {
        // Chosen by the header bytes, not the lump name. Anything else throws and is logged by
        // StartMusic.
        if (StartsWith(data, MusDecoder.MusHeader)) return new MusDecoder(data, loop);
        if (StartsWith(data, MidiDecoder.MidiHeader)) return new MidiDecoder(data, loop);
        throw new Exception("not MUS or MIDI");
    }

    private static bool StartsWith(byte[] data, byte[] header)
    {
        // Data shorter than the header never matches, so an empty lump is rejected instead of read
        // past its end.
        if (data.Length < header.Length) return false;
        for (var i = 0; i < header.Length; i++) if (data[i] != header[i]) return false;
        return true;
    }

    /// <summary>Doom's window doesn't have the keyboard: its music doesn't move either.</summary>
    public void Freeze(bool frozen)
    {
        // A frozen filter outputs silence without advancing the decoder, so the music resumes
        // where it stopped.
        if (_filter != null) _filter.Frozen = frozen;
    }

    public void Dispose()
    {
        if (_object == null) return;
        var source = _object.GetComponent<AudioSource>();
        if (source != null && source.clip != null)
        {
            // The source is stopped before its clip is destroyed.
            source.Stop();
            UnityEngine.Object.Destroy(source.clip);
        }
        UnityEngine.Object.Destroy(_object);
        // Cleared so that later StartMusic and Freeze calls do nothing.
        _object = null;
        _filter = null;
    }

    /// <summary>
    /// Renders the current track into the audio source's buffer, on the audio thread.
    /// A new track is handed over through a flag and taken up at the next buffer.
    /// </summary>
    internal sealed class MusicFilter : MonoBehaviour
    {
        private Synthesizer? _synthesizer;
        private ManagedDoom.Config _config;
        private int _maxVolume;
        private Func<float>? _master;
        /// <summary>
        /// These fields are written on the main thread and read on the audio thread; volatile keeps
        /// each read current.
        /// </summary>
        private volatile IDecoder? _current;
        private volatile IDecoder? _reserved;
        private volatile bool _changed;
        public volatile bool Frozen;
        private float[] _left = Array.Empty<float>();
        private float[] _right = Array.Empty<float>();

        /// <summary>
        /// The master volume, read on the main thread for the audio thread.
        /// </summary>
        private volatile float _masterValue = 1f;
        public void Setup(Synthesizer synthesizer, ManagedDoom.Config config, int maxVolume, Func<float> master)
        {
            _synthesizer = synthesizer;
            _config = config;
            _maxVolume = maxVolume;
            _master = master;
            _masterValue = master();
        }

        public void SetDecoder(IDecoder? decoder)
        {
            // The decoder is written before the flag, and the volatile write keeps that order, so
            // the audio thread never sees the flag without the new decoder. If two calls come
            // before the next buffer, only the second decoder is used.
            _reserved = decoder;
            _changed = true;
        }

        private void Update()
        {
            // The master-volume delegate is only ever called here and in Setup, both on the main
            // thread.
            if (_master != null) _masterValue = _master();
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            // Local, so the field can't change between the check and its use.
            var synthesizer = _synthesizer;
            if (synthesizer == null || channels <= 0) return;

            // A new track is taken up here, on the audio thread, with a reset synthesizer.
            if (_changed)
            {
                _changed = false;
                // The reset drops the old track's voices and controller state before the new track
                // starts.
                synthesizer.Reset();
                _current = _reserved;
            }
            var decoder = _current;
            if (decoder == null || Frozen)
            {
                Array.Clear(data, 0, data.Length);
                return;
            }

            // The buffer is interleaved, so count is frames per channel: 2048 floats in stereo
            // give 1024.
            var count = data.Length / channels;
            // The buffers only grow, so after the first few buffers the audio thread allocates
            // nothing.
            if (_left.Length < count)
            {
                _left = new float[count];
                _right = new float[count];
            }
            try
            {
                decoder.RenderWaveform(synthesizer, _left, _right, count);
            }
            catch (Exception)
            {
                // A track that throws is dropped, and silence follows until the next track is
                // started.
                _current = null;
                Array.Clear(data, 0, data.Length);
                return;
            }

            // DOOM's music volume out of its maximum, doubled, times the player's own volume.
            var factor = 2f * _config.audio_musicvolume / _maxVolume * _masterValue;

            var channel = 0;
            for (var i = 0; i < count; i++)
            {
                // With the music at 15 of 15 and master at 1, the gain is 2; at 8 of 15 it is
                // about 1.07. The clamp keeps each sample within -1 to 1 after that gain.
                var l = Mathf.Clamp(factor * _left[i], -1f, 1f);
                var r = Mathf.Clamp(factor * _right[i], -1f, 1f);

                // One channel gets the average; channels past the first two stay silent.
                if (channels == 1)
                {
                    data[channel++] = 0.5f * (l + r);
                }
                else
                {
                    data[channel++] = l;
                    data[channel++] = r;
                    // Extra channels are zeroed so nothing from the incoming buffer stays in them.
                    for (var j = 2; j < channels; j++) data[channel++] = 0f;
                }
            }
        }
    }
}

/// <summary>
/// Renders one music track into the synthesizer.
/// </summary>
internal interface IDecoder
{
    /// <summary>
    /// count must not exceed the length of left or right.
    /// </summary>
    void RenderWaveform(Synthesizer synthesizer, float[] left, float[] right, int count);
}

/// <summary>
/// Plays a MUS track, translating its events into MIDI messages for the synthesizer,
/// one event group at a time.
/// </summary>
internal sealed class MusDecoder : IDecoder
{
    /// <summary>What detects a track as a MUS one rather than a Standard MIDI File.</summary>
    public static readonly byte[] MusHeader = { 0x4d, 0x55, 0x53, 0x1a }; // "MUS\x1a"
    private readonly byte[] _data;
    private readonly bool _loop;
    /// <summary>
    /// The score's start, a 16-bit value at byte 6 of the header. Reset returns here when the track
    /// loops.
    /// </summary>
    private readonly int _scoreStart;
    private readonly MusEvent[] _events;
    private int _eventCount;
    private readonly int[] _lastVolume;
    private int _p;
    private int _delay;
    /// <summary>
    /// Stays -1 until the first render, which turns it into a full block, so events are processed
    /// before any sample.
    /// </summary>
    private int _blockWrote = -1;

    private enum ReadResult { Ongoing, EndOfGroup, EndOfFile }

    private sealed class MusEvent
    {
        public int Type, Channel, Data1, Data2;
    }

    /// <summary>
    /// The samples in one 1/140 s step of the MUS clock, kept between 8 and 1024.
    /// </summary>
    public static int BlockLength(int sampleRate) => Mathf.Clamp(sampleRate / 140, 8, 1024);

    public MusDecoder(byte[] data, bool loop)
    {
        _data = data;
        _loop = loop;
        _scoreStart = BitConverter.ToUInt16(data, 6);
        // At most 128 events per group; a larger group throws while rendering.
        _events = new MusEvent[128];
        for (var i = 0; i < _events.Length; i++) _events[i] = new MusEvent();
        _lastVolume = new int[16];
        Reset();
    }

    /// <summary>
    /// Steps the track at the start of every synthesizer block and renders in between,
    /// however the requested count falls across the blocks.
    /// </summary>
    public void RenderWaveform(Synthesizer synthesizer, float[] left, float[] right, int count)
    {
        if (_blockWrote < 0) _blockWrote = synthesizer.BlockSize;
        var written = 0;
        while (written < count)
        {
            // A full block written means the next MUS step is due.
            if (_blockWrote == synthesizer.BlockSize)
            {
                ProcessMidiEvents(synthesizer);
                _blockWrote = 0;
            }

            // A write never crosses a block boundary, so events land exactly on block starts. With
            // 342-sample blocks, a request for 1024 writes 342, 342, then 340, and the next call
            // first finishes that block with 2.
            var wrote = Math.Min(synthesizer.BlockSize - _blockWrote, count - written);
            synthesizer.Render(left.AsSpan(written, wrote), right.AsSpan(written, wrote));
            _blockWrote += wrote;
            written += wrote;
        }
    }

    private void ProcessMidiEvents(Synthesizer synthesizer)
    {
        // The delay counts down one per block; at zero the next group is read and sent.
        if (_delay > 0) _delay--;
        if (_delay == 0)
        {
            _delay = ReadSingleEventGroup();
            SendEvents(synthesizer);
            // -1 ends the track and all notes stop. A looping track restarts from the score's
            // start; otherwise _delay stays -1 and no more events are read.
            if (_delay == -1)
            {
                synthesizer.NoteOffAll(false);
                if (_loop) Reset();
            }
        }
    }

    private void Reset()
    {
        // Remembered velocities are cleared too, so a looped track starts the same way it did the
        // first time.
        Array.Clear(_lastVolume, 0, _lastVolume.Length);
        _p = _scoreStart;
        _delay = 0;
    }

    /// <summary>
    /// Reads one event group from the MUS: events up to (and including) the first one with
    /// its high bit set, then the delay after it. Returns that delay, or -1 at the track's end.
    /// </summary>
    private int ReadSingleEventGroup()
    {
        _eventCount = 0;
        while (true)
        {
            var result = ReadSingleEvent();
            if (result == ReadResult.EndOfGroup) break;
            if (result == ReadResult.EndOfFile) return -1;
        }

        var ret = 0;
        byte b;
        do
        {
            b = _data[_p++];
            // Seven bits per byte, with the high bit meaning more follow: 0x81 0x10 gives 1 × 128
            // + 16 = 144 blocks.
            ret = ret * 128 + (b & 127);
        } while ((b & 128) != 0);
        return ret;
    }

    /// <summary>
    /// Channel 15 is the MUS format's percussion, moved to MIDI channel 9; the channels from
    /// 9 up move up by one.
    /// </summary>
    private ReadResult ReadSingleEvent()
    {
        // MUS channels 0 to 8 stay as they are, 9 to 14 become 10 to 15, and 15 becomes 9.
        var channel = _data[_p] & 15;
        if (channel == 15) channel = 9;
        else if (channel >= 9) channel++;

        // 0..4 are the events handled, 6 is the end of the track.
        var type = (_data[_p] & 112) >> 4;
        var last = (_data[_p] >> 7) != 0;
        _p++;

        // The end of the track stops reading mid-group, but events read before it are still sent.
        if (type == 6) return ReadResult.EndOfFile;
        if (_eventCount >= _events.Length)
            throw new Exception("too many MUS events at once");

        var evt = _events[_eventCount++];
        evt.Type = type;
        evt.Channel = channel;

        switch (type)
        {
            case 0: // release note
                evt.Data1 = _data[_p++];
                evt.Data2 = 0;
                break;
            case 1: // play note, with a velocity byte after it only when its high bit is set
            {
                var b = _data[_p++];
                evt.Data1 = b & 127;
                // A note without its own velocity reuses the channel's last one, which is 0 until
                // one is given.
                if ((b & 128) != 0)
                {
                    evt.Data2 = _data[_p++];
                    _lastVolume[channel] = evt.Data2;
                }
                else
                {
                    evt.Data2 = _lastVolume[channel];
                }
                break;
            }
            case 2: // pitch wheel, 128 is center
            {
                // Scaled to 14 bits and split into MIDI's 7-bit pair.
                var wheel = _data[_p++] * 128 / 2;
                evt.Data1 = wheel & 127;
                evt.Data2 = wheel >> 7;
                break;
            }
            case 3: // system event
                evt.Data1 = _data[_p++];
                evt.Data2 = 0;
                break;
            case 4: // change controller
                evt.Data1 = _data[_p++];
                evt.Data2 = _data[_p++];
                break;
            default:
                throw new Exception($"unknown MUS event type {type}");
        }

        return last ? ReadResult.EndOfGroup : ReadResult.Ongoing;
    }

    /// <summary>The group's events, sent to the synthesizer as MIDI messages.</summary>
    private void SendEvents(Synthesizer synthesizer)
    {
        for (var i = 0; i < _eventCount; i++)
        {
            var evt = _events[i];
            switch (evt.Type)
            {
                case 0: // release note
                    synthesizer.NoteOff(evt.Channel, evt.Data1);
                    break;
                case 1: // play note
                    synthesizer.NoteOn(evt.Channel, evt.Data1, evt.Data2);
                    break;
                case 2: // pitch wheel
                    synthesizer.ProcessMidiMessage(evt.Channel, 0xE0, evt.Data1, evt.Data2);
                    break;
                case 3: // system event
                    switch (evt.Data1)
                    {
                        // Other system events are ignored.
                        case 11: // all notes off
                            synthesizer.NoteOffAll(evt.Channel, false);
                            break;
                        case 14: // reset all controllers
                            synthesizer.ResetAllControllers(evt.Channel);
                            break;
                    }
                    break;
                case 4: // change controller
                    switch (evt.Data1)
                    {
                        case 0: // patch change
                            // A program change carries its number in the first data byte.
                            synthesizer.ProcessMidiMessage(evt.Channel, 0xC0, evt.Data2, 0);
                            break;
                        case 1: // bank select
                            synthesizer.ProcessMidiMessage(evt.Channel, 0xB0, 0, evt.Data2);
                            break;
                        case 2: // modulation
                            synthesizer.ProcessMidiMessage(evt.Channel, 0xB0, 1, evt.Data2);
                            break;
                        case 3: // volume
                            synthesizer.ProcessMidiMessage(evt.Channel, 0xB0, 7, evt.Data2);
                            break;
                        case 4: // pan
                            synthesizer.ProcessMidiMessage(evt.Channel, 0xB0, 10, evt.Data2);
                            break;
                        case 5: // expression
                            synthesizer.ProcessMidiMessage(evt.Channel, 0xB0, 11, evt.Data2);
                            break;
                        case 6: // reverb depth
                            synthesizer.ProcessMidiMessage(evt.Channel, 0xB0, 91, evt.Data2);
                            break;
                        case 7: // chorus depth
                            synthesizer.ProcessMidiMessage(evt.Channel, 0xB0, 93, evt.Data2);
                            break;
                        case 8: // sustain
                            synthesizer.ProcessMidiMessage(evt.Channel, 0xB0, 64, evt.Data2);
                            break;
                    }
                    break;
            }
        }
    }
}

/// <summary>
/// Plays a Standard MIDI File track through MeltySynth's own sequencer, started on the
/// first render.
/// </summary>
internal sealed class MidiDecoder : IDecoder
{
    public static readonly byte[] MidiHeader = { 0x4d, 0x54, 0x68, 0x64 }; // "MThd"
    private readonly MidiFile _midi;
    private readonly bool _loop;
    private MidiFileSequencer? _sequencer;

    public MidiDecoder(byte[] data, bool loop)
    {
        // The whole file is parsed here, so a malformed file throws in the constructor and
        // StartMusic logs it.
        _midi = new MidiFile(new MemoryStream(data));
        _loop = loop;
    }

    public void RenderWaveform(Synthesizer synthesizer, float[] left, float[] right, int count)
    {
        // Created on the first render, on the audio thread, against the synthesizer that was just
        // reset for this track.
        if (_sequencer == null)
        {
            _sequencer = new MidiFileSequencer(synthesizer);
            _sequencer.Play(_midi, _loop);
        }
        // Renders from the start of both buffers, so count must fit in each.
        _sequencer.Render(left.AsSpan(0, count), right.AsSpan(0, count));
    }
}
