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

    // Play starts the clip; isPlaying stays true for the clip's length in game time (always while looping).
    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private float m_Pitch = 1f;
        [SerializeField] private bool m_Loop;
        [SerializeField] private float m_MinDistance = 1f;
        [SerializeField] private float m_MaxDistance = 500f;
        [SerializeField] private float m_SpatialBlend;
        [SerializeField] private AudioRolloffMode m_Rolloff;
        [SerializeField] private AudioMixerGroup m_Output;
        private float started = -1f;

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float minDistance { get => m_MinDistance; set => m_MinDistance = value; }
        public float maxDistance { get => m_MaxDistance; set => m_MaxDistance = value; }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = value; }
        public AudioRolloffMode rolloffMode { get => m_Rolloff; set => m_Rolloff = value; }
        public AudioMixerGroup outputAudioMixerGroup { get => m_Output; set => m_Output = value; }

        public bool isPlaying =>
            started >= 0f && m_Clip != null && (m_Loop || Time.time < started + m_Clip.length / Math.Max(0.01f, Math.Abs(m_Pitch)));

        public void Play()
        {
            started = Time.time;
        }
    }
}
