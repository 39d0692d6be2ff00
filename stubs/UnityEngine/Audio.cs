// Stand-in for the engine's audio: clips holding samples, sources that "play" for the clip's length, mixer groups.
using System;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    using UnityEngine.Audio;

    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed class AudioClip : Object
    {
        private float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[Math.Max(0, lengthSamples * channels)],
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * channels;
            int n = Math.Min(data.Length, this.data.Length - start);
            if (n <= 0) return false;
            Array.Copy(data, 0, this.data, start, n);
            return true;
        }
    }

    // Play starts the clip; isPlaying stays true for the clip's length in game time.
    public sealed class AudioSource : Behaviour
    {
        private float started = -1f;

        public AudioClip clip { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying =>
            started >= 0f && clip != null && Time.time < started + clip.length;

        public void Play()
        {
            // No sound is made and the clip's samples are never read: Play only stores the start
            // time, which isPlaying then compares with Time.time.
            started = Time.time;
        }
    }
}
