// Stand-in for UnityEngine's audio: AudioClip keeps its samples, AudioSource its state and play time (no sound output).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioReverbPreset { Off, Generic, PaddedCell, Room, Bathroom, Livingroom, Stoneroom, Auditorium, Concerthall, Cave, Arena, Hangar, CarpetedHallway, Hallway }

    public static class AudioSettings
    {
        /// <summary>
        /// Fixed at 48000 here; Unity reports the output device's rate.
        /// </summary>
        public static int outputSampleRate = 48000;
        /// <summary>
        /// Follows unscaled game time here; Unity's dspTime comes from the audio output clock.
        /// </summary>
        public static double dspTime => Time.unscaledTime;
    }

    public class AudioClip : Object
    {
        public float[] data; public int samples, channels, frequency;
        public float length => samples / (float)frequency;
        /// <summary>
        /// The stream flag is ignored, and the clip always holds all of its samples in memory.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offsetSamples) { Array.Copy(d, 0, data, offsetSamples * channels, Math.Min(d.Length, data.Length - offsetSamples * channels)); return true; }
        public bool GetData(float[] d, int offsetSamples) { Array.Copy(data, offsetSamples * channels, d, 0, Math.Min(d.Length, data.Length - offsetSamples * channels)); return true; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool loop, mute, playOnAwake = true, bypassEffects, bypassListenerEffects, bypassReverbZones;
        public AudioRolloffMode rolloffMode;
        public List<AudioClip> played = new();   // every clip started by Play or PlayOneShot, in order
        double start, end; bool on;

        // Playing until stopped, the clip has run out (not looping) or the scheduled end has passed.
        public bool isPlaying => on && clip != null && AudioSettings.dspTime < end
            && (loop || (AudioSettings.dspTime - start) * Math.Abs(pitch) < clip.length);

        public void Play() { on = true; start = AudioSettings.dspTime; end = double.MaxValue; played.Add(clip); }
        public void Stop() => on = false;
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) => played.Add(c);
        public void SetScheduledEndTime(double t) => end = t;
    }

    public class AudioListener : Behaviour { }
    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency = 5000f, lowpassResonanceQ = 1f; }
    public class AudioReverbFilter : Behaviour { public AudioReverbPreset reverbPreset = AudioReverbPreset.Off; }
}
