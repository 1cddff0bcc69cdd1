// Stand-in for the Unity engine (a host program that isn't rebuilt here): audio clips and sources
// that keep their samples and play with the frames, with only the members that the plug-in and the
// other stand-ins use.
using System;

namespace UnityEngine
{
    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }

    public sealed class AudioClip : Object
    {
        internal float[] Data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, Data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, Data, offsetSamples * channels, Math.Min(data.Length, Data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool _playing;
        private bool _paused;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float time { get; set; }
        public bool isPlaying => _playing && !_paused;

        public void Play()
        {
            time = 0f;
            _playing = true;
            _paused = false;
        }

        public void Pause() => _paused = true;
        public void UnPause() => _paused = false;

        public void Stop()
        {
            _playing = false;
            _paused = false;
            time = 0f;
        }

        /// <summary>
        /// One frame of stereo output at the mixer's rate: the clip's samples at this volume and
        /// pan, then time moves on by the pitch, and a clip that isn't looped stops at its end.
        /// </summary>
        internal float[] Mix(int frames)
        {
            var data = new float[frames * 2];
            if (clip == null || clip.Destroyed || clip.samples == 0) return data;
            var step = (double)clip.frequency / AudioSettings.outputSampleRate * pitch;
            var at = (double)time * clip.frequency;
            float left = volume * Math.Min(1f, 1f - panStereo), right = volume * Math.Min(1f, 1f + panStereo);
            for (var i = 0; i < frames; i++, at += step)
            {
                var index = (long)at;
                if (index >= clip.samples)
                {
                    if (!loop) break;
                    at -= clip.samples;
                    index = (long)at;
                }
                var first = clip.Data[index * clip.channels];
                var second = clip.channels > 1 ? clip.Data[index * clip.channels + 1] : first;
                data[2 * i] = first * left;
                data[2 * i + 1] = second * right;
            }
            time += (float)(frames * step / clip.frequency);
            if (time >= clip.length)
            {
                if (loop) time %= clip.length;
                else Stop();
            }
            return data;
        }
    }
}
