// A plain stand-in for the Unity engine: the audio types. Nothing sounds; each keeps what is set on it.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Audio;
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum AudioDataLoadState { Unloaded, Loaded }
    public enum AudioSpeakerMode { Mono = 1, Stereo, Quad, Surround, Mode5point1, Mode7point1 }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1, pitch = 1, spatialBlend, minDistance, maxDistance, dopplerLevel, time;
        public bool loop, playOnAwake;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        bool playing;
        float startedAt, from;
        public void Play() { playing = true; startedAt = Time.unscaledTime; from = time; }
        public void Stop() => playing = false;
        // Worked out when asked: a non-looping clip has played through once its length (less the start time)
        // has passed at |pitch| times real time.
        public bool isPlaying => playing && clip != null && clip.length > 0
            && (loop || (Time.unscaledTime - startedAt) * Math.Abs(pitch) < clip.length - from);
    }

    public partial class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public AudioDataLoadState loadState { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels], loadState = AudioDataLoadState.Loaded };
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            if (data == null) return false;
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public partial class AudioListener : Behaviour
    {
        public static bool pause;
        public static float volume = 1;
    }

    public partial class AudioLowPassFilter : Behaviour { public float cutoffFrequency = 5000; }

    public static partial class AudioSettings
    {
        public static AudioSpeakerMode speakerMode = AudioSpeakerMode.Stereo;
        public static int outputSampleRate = 48000;
    }

    // Offline capture of the mix: nothing sounds, so no frame has samples to render.
    public static partial class AudioRenderer
    {
        public static bool Start() => true;
        public static int GetSampleCountForCaptureFrame() => 0;
        public static bool Render(NativeArray<float> buffer) => true;
    }
}
namespace UnityEngine.Audio
{
    public partial class AudioMixer : Object
    {
        readonly Dictionary<string, float> floats = new();
        readonly Dictionary<string, AudioMixerGroup> groups = new();
        /// <summary>
        /// Every name is stored and true returned here, whereas Unity returns false when no exposed
        /// parameter has that name.
        /// </summary>
        public bool SetFloat(string name, float value) { floats[name] = value; return true; }
        // One group per distinct path asked, named after the path's last part.
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            // This never returns an empty array, unlike Unity, which returns one when no group in
            // the mixer matches.
            if (!groups.TryGetValue(subPath, out var g)) groups[subPath] = g = new AudioMixerGroup { name = subPath.Substring(subPath.LastIndexOf('/') + 1) };
            return new[] { g };
        }
    }
    public partial class AudioMixerGroup : Object {}
}
