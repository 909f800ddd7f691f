// Stand-in for the Unity engine, which can't be had here: audio clips keep their samples; sources
// are the audio device and play nothing.
using System;

namespace UnityEngine.Audio
{
    public abstract class AudioResource : Object
    {
    }
}

namespace UnityEngine
{
    public sealed class AudioClip : Audio.AudioResource
    {
        float[] data;
        int channels;
        public int samples { get; private set; }

        /// <summary>
        /// Frequency and stream are ignored here, while a Unity clip keeps its frequency.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            Array.Copy(data, 0, this.data, at, Math.Min(data.Length, this.data.Length - at));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            Array.Copy(this.data, at, data, 0, Math.Min(data.Length, this.data.Length - at));
            return true;
        }
    }

    public sealed class AudioSource : Component
    {
        public bool playOnAwake = true;
        public float pitch = 1f;

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }
    }

    public sealed class AudioListener : Component
    {
    }
}
