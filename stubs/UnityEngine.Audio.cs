// Stand-in for the Unity engine's audio (AudioClip, AudioSource, AudioListener): clips keep their samples,
// sources keep their settings and a playing state; nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0 }

    public partial class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;
        /// Null for an empty or malformed clip, as Unity does.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => lengthSamples <= 0 || channels <= 0 || frequency <= 0 ? null
            : new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        /// Offsets are in samples per channel.
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(this.data, offsetSamples * channels, data, 0, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        /// <summary>
        /// Only stored: this stub starts nothing on Awake or enable, while Unity plays the assigned
        /// clip then when playOnAwake is true.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        /// <summary>
        /// Stays true until Stop or Pause, since no time passes for a clip here; Unity clears it
        /// once a non-looping clip ends.
        /// </summary>
        public bool isPlaying { get; private set; }
        bool paused;
        public void Play() { isPlaying = clip; paused = false; }
        public void Stop() { isPlaying = paused = false; }
        public void Pause() { paused = isPlaying; isPlaying = false; }
        public void UnPause() { if (paused) isPlaying = true; paused = false; }
        internal override void OnEngineDestroy() => Stop();
    }

    public partial class AudioListener : Behaviour
    {
    }
}
