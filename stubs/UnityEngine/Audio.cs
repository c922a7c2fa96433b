/* Stand-in for UnityEngine's audio and particle holders: clips keep their samples, sources play for the
 * clip's length and stop, particle systems keep their module settings. Nothing is heard or drawn. */
using System;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples, channels, frequency;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        // lengthSamples counts frames; the data holds lengthSamples * channels values.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (at < 0 || at > data.Length) return false;
            Array.Copy(values, 0, data, at, Math.Min(values.Length, data.Length - at));
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (at < 0 || at > data.Length) return false;
            Array.Copy(data, at, values, 0, Math.Min(values.Length, data.Length - at));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool playOnAwake = true, loop;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, volume = 1f, pitch = 1f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        // Seconds into the clip.
        public float time { get; set; }

        public void Play() { isPlaying = clip != null; time = 0f; }
        public void Stop() { isPlaying = false; time = 0f; }

        void Awake() { if (playOnAwake) Play(); }

        void Update()
        {
            if (!isPlaying) return;
            time += Time.deltaTime * pitch;
            if (time < clip.length) return;
            if (loop && clip.length > 0f) time %= clip.length;
            else Stop();
        }
    }

    public class ParticleSystem : Component
    {
        MinMaxGradient startColor = Color.white;
        bool loop = true, playOnAwake = true, emitting = true;
        MinMaxCurve rateOverTime = 10f;
        public bool isPlaying { get; private set; }

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;

        void Awake() { if (playOnAwake) Play(); }

        public struct MainModule
        {
            readonly ParticleSystem system;
            public MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
            public bool loop { get => system.loop; set => system.loop = value; }
            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem system;
            public EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.emitting; set => system.emitting = value; }
            public MinMaxCurve rateOverTime { get => system.rateOverTime; set => system.rateOverTime = value; }
        }

        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
        }
    }
}
