// Stand-in for Unity audio: clips hold their samples, a source plays for the clip's length (no sound is made).
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels)); return true; }
        public bool GetData(float[] data, int offsetSamples) { Array.Copy(this.data, offsetSamples * channels, data, 0, Math.Min(data.Length, this.data.Length - offsetSamples * channels)); return true; }
    }

    public class AudioSource : Behaviour
    {
        bool playing;
        float started, stoppedAt;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        float Elapsed => Time.time - started;
        public bool isPlaying => playing && clip != null && (loop || Elapsed < clip.length);
        public float time
        {
            get => !isPlaying ? stoppedAt : loop && clip.length > 0f ? Elapsed % clip.length : Elapsed;
            set { if (isPlaying) started = Time.time - value; else stoppedAt = value; }
        }
        public void Play() { playing = true; started = Time.time - stoppedAt; stoppedAt = 0f; }
        public void Stop() { playing = false; stoppedAt = 0f; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
