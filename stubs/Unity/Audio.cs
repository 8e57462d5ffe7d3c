// Stand-in for UnityEngine's AudioClip and AudioSource (the engine can't be had here): only what the plug-in calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class AudioClip : Object
    {
        private float[] data = new float[0];

        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be above zero.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        // offsetSamples counts sample frames; data holds interleaved channels.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            Array.Copy(this.data, offsetSamples * channels, data, 0, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }

        internal override void OnCloned() => data = (float[])data.Clone();
    }

    public partial class AudioSource : Behaviour
    {
        /// <summary>Stand-in only: every clip this source started, in order (Play).</summary>
        [NonSerialized] public readonly List<AudioClip> Played = new List<AudioClip>();

        /// <summary>Stand-in only: every clip any source started, in order.</summary>
        public static readonly List<AudioClip> AllPlayed = new List<AudioClip>();

        [NonSerialized] private bool playing, paused;
        [NonSerialized] private float startedAt, pausedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        // Playing until the clip's length (at this pitch) has passed in real time, unless it loops.
        public bool isPlaying
        {
            get
            {
                if (!playing || paused || clip == null) return false;
                if (loop) return true;
                // Unity's isPlaying follows the audio engine's playback, but here it is worked out
                // from Time.unscaledTime alone: a 2 s clip at pitch 2 reads as stopped once 1 s
                // has passed.
                return Time.unscaledTime - startedAt < clip.length / Math.Max(1E-04f, Math.Abs(pitch));
            }
        }

        public void Play()
        {
            if (clip == null) return;
            // Only the clip and its start time are recorded, and no sound is produced, whereas
            // Unity's Play starts the clip in the audio engine.
            playing = true;
            paused = false;
            startedAt = Time.unscaledTime;
            Played.Add(clip);
            AllPlayed.Add(clip);
        }

        public void Stop() => playing = paused = false;

        public void Pause()
        {
            if (!playing || paused) return;
            paused = true;
            pausedAt = Time.unscaledTime;
        }

        public void UnPause()
        {
            if (!paused) return;
            paused = false;
            startedAt += Time.unscaledTime - pausedAt;
        }
    }
}
