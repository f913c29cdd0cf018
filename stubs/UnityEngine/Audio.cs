// Stand-in for Unity audio: clips hold their samples; a source's play position runs through the clip at its pitch (no sound is made).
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
    }

    public class AudioSource : Behaviour
    {
        bool playing;
        float position, mark, _pitch = 1f;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        /// <summary>
        /// Only stored: this stub never plays a clip on its own, whereas Unity starts playback when
        /// an enabled source with a clip and playOnAwake set awakes.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        // The play position advances with unscaled time at the pitch's rate; a clip that is not looped stops at its end.
        void Advance()
        {
            if (playing) position += (Time.unscaledTime - mark) * _pitch;
            mark = Time.unscaledTime;
            if (!playing || clip == null || position < clip.length) return;
            if (loop && clip.length > 0f) position %= clip.length; else { playing = false; position = 0f; }
        }
        public float pitch { get => _pitch; set { Advance(); _pitch = value; } }
        public bool isPlaying { get { Advance(); return playing; } }
        public float time { get { Advance(); return position; } set { Advance(); position = value; } }
        public void Play() { Advance(); if (playing) position = 0f; playing = clip != null; }
        public void Stop() { playing = false; position = 0f; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
