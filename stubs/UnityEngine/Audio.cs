// Stand-in for the Unity engine (UnityEngine, UnityEngine.Audio): clips keep their samples, sources
// play for the clip's length in game time, mixer groups are named. Nothing is heard.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // A length, channel count or frequency of zero or less gives null in this stub, where
            // Unity's AudioClip.Create throws an exception.
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) return null;
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            for (int i = 0; i < data.Length && offsetSamples * channels + i < _data.Length; i++)
                _data[offsetSamples * channels + i] = data[i];
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float _startedAt = float.NaN;

        public AudioClip clip { get; set; }

        public void Play() => _startedAt = Time.time;

        public bool isPlaying => clip != null && !float.IsNaN(_startedAt) && Time.time - _startedAt < clip.length;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}
