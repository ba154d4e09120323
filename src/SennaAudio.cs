/*
 * Plays embedded WAV effects through an NAudio waveOut device instead of Unity audio. The first
 * Play builds one stereo 44.1 kHz chain (mixer, master volume, WaveOutEvent). Each call decodes
 * and caches its clip by skin plus event name, wraps it in a Voice, pans and attenuates it from
 * the camera position, and adds it to the mixer. The Voice is returned as the caller's handle, and
 * disposing it silences that voice. RefreshVolume reapplies the console volume settings and drops
 * finished voices; Dispose tears the chain down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SennaRelicCannon
{
    /// <summary>
    /// Original in-game Senna audio. RoR2 runs with Unity's audio disabled,
    /// so the embedded WAV resources are decoded and submitted to a native
    /// Windows stereo waveOut mixer owned by the plugin.
    /// </summary>
    internal static class SennaAudio
    {
        /// <summary>
        /// Reads a mono float clip with a per-voice gain. Read runs on NAudio's playback thread
        /// while Dispose runs on the caller's, hence the volatile flag.
        /// </summary>
        private sealed class Voice : ISampleProvider, IDisposable
        {
            private readonly float[] data; private int position; private readonly bool loop;
            internal readonly bool music; internal float gain;
            internal bool Finished { get { return !active || (!loop && position >= data.Length); } }
            private volatile bool active = true;
            internal Voice(float[] data, bool loop, bool music) { this.data = data; this.loop = loop; this.music = music; }
            public void Dispose() { active = false; }
            public WaveFormat WaveFormat { get { return WaveFormat.CreateIeeeFloatWaveFormat(44100, 1); } }
            /// <summary>
            /// Fills the buffer in chunks until count is reached. Looping voices wrap to the start;
            /// one-shot voices stop at the end and return a short count, for example 100 when 100
            /// samples remain and 256 are requested.
            /// </summary>
            public int Read(float[] buffer, int offset, int count)
            {
                if (!active) return 0;
                int written = 0;
                while (written < count)
                {
                    int n = Math.Min(count - written, data.Length - position);
                    Array.Copy(data, position, buffer, offset + written, n);
                    for (int i = 0; i < n; i++) buffer[offset + written + i] *= gain;
                    // Peak tracks raw amplitude before gain and feeds only Status.
                    for (int i = position; i < position + n; i++) peak = Math.Max(peak, Math.Abs(data[i]));
                    written += n; position += n;
                    if (position == data.Length) { if (!loop) break; position = 0; }
                }
                mixedSamples += written;
                return written;
            }
        }
        private static readonly Dictionary<string, float[]> samples = new Dictionary<string, float[]>();
        private static readonly List<Voice> voices = new List<Voice>();
        private static WaveOutEvent output; private static MixingSampleProvider mixer;
        private static VolumeSampleProvider volume; private static long mixedSamples;
        private static float peak;
        /// <summary>
        /// Diagnostic line with the device state, mixed sample count, peak, live voice count and
        /// live music voice count.
        /// </summary>
        internal static string Status
        {
            get
            {
                return string.Format("SENNA_NATIVE_AUDIO state={0} position={1} samples={2} peak={3:F4} voices={4} music={5}",
                    output?.PlaybackState, output?.GetPosition(), mixedSamples, peak,
                    voices.FindAll(v => !v.Finished).Count, voices.FindAll(v => v.music && !v.Finished).Count);
            }
        }
        internal static IDisposable Play(string skin, string effect, Vector3 origin, bool loop = false, bool music = false)
        {
            // Inside a run, only an active network client plays; outside a run playback is
            // allowed.
            if (Run.instance && !NetworkClient.active) return null;
            try
            {
                // If Init or Play throws, output is reset to null so the next call retries; the
                // exception is logged by the outer catch.
                if (output == null)
                {
                    mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)) { ReadFully = true };
                    volume = new VolumeSampleProvider(mixer);
                    output = new WaveOutEvent { DesiredLatency = 80, NumberOfBuffers = 3 };
                    try { output.Init(volume); output.Play(); } catch { output.Dispose(); output = null; throw; }
                    Plugin.Log.LogInfo("Senna original SFX: native Windows mixer started (Unity audio is disabled by RoR2).");
                }
                string key = skin + effect; float[] data;
                if (!samples.TryGetValue(key, out data))
                {
                    // Falls back to the Base skin's clip for the same effect when the
                    // skin-specific resource is absent; if neither exists, there is no sound.
                    Stream resource = typeof(Plugin).Assembly.GetManifestResourceStream("SennaRelicCannon.Sfx." + key + ".wav") ??
                                      typeof(Plugin).Assembly.GetManifestResourceStream("SennaRelicCannon.Sfx.Base" + effect + ".wav");
                    if (resource == null) { Plugin.Log.LogDebug("No rendered media in original event " + key); return null; }
                    using (Stream s = resource) using (WaveFileReader reader = new WaveFileReader(s))
                    {
                        // The Voice declares mono 44100 Hz and does no resampling, so any other
                        // format is rejected.
                        if (reader.WaveFormat.SampleRate != 44100 || reader.WaveFormat.Channels != 1) throw new InvalidOperationException("Original SFX must be mono 44100 Hz: " + key);
                        data = new float[reader.SampleCount]; ISampleProvider p = reader.ToSampleProvider(); int total = 0, n;
                        while (total < data.Length && (n = p.Read(data, total, data.Length - total)) > 0) total += n;
                    }
                    // A clip is cached only after it decodes successfully, so a failed decode is
                    // retried on the next call.
                    samples.Add(key, data);
                }
                // An empty clip is rejected because a looping Read over zero samples would never
                // advance.
                if (data.Length == 0) throw new InvalidDataException("Empty original SFX " + key);
                Voice voice = new Voice(data, loop, music);
                // Fixed category gain times the music or SFX console setting; the master setting
                // is applied separately on the volume stage.
                voice.gain = Rules.AudioGain(music) * Setting(music ? "volume_music" : "volume_sfx");
                voices.Add(voice); RefreshVolume();
                // PanningSampleProvider turns the mono voice into stereo to match the mixer.
                PanningSampleProvider spatial = new PanningSampleProvider(voice); Camera camera = Camera.main; float attenuation = 1f;
                if (camera)
                {
                    Vector3 local = camera.transform.InverseTransformPoint(origin);
                    // The divisor is floored at 8 so close sounds do not swing hard to one side,
                    // and the pan is clamped to ±0.8.
                    spatial.Pan = Mathf.Clamp(local.x / Mathf.Max(8f, local.magnitude), -.8f, .8f);
                    // Halves at 25 units from the camera. Pan and attenuation are fixed once, when
                    // the voice starts.
                    attenuation = 1f / (1f + local.sqrMagnitude / (25f * 25f));
                }
                mixer.AddMixerInput(new VolumeSampleProvider(spatial) { Volume = attenuation });
                return voice;
            }
            catch (Exception ex) { Plugin.Log.LogError("Senna original SFX failed: " + ex); }
            return null;
        }
        internal static void RefreshVolume()
        {
            // Does nothing until the first successful Play has built the chain.
            if (volume == null) return;
            volume.Volume = Setting("volume_master");
            voices.RemoveAll(voice => voice.Finished);
            foreach (Voice voice in voices) voice.gain = Rules.AudioGain(voice.music) * Setting(voice.music ? "volume_music" : "volume_sfx");
        }
        private static float Setting(string name)
        {
            RoR2.ConVar.BaseConVar value = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(name) : null;
            // Console values are percentages mapped to 0–1, so "50" gives 0.5. A missing console,
            // a missing variable or an unparsable value gives 1.
            return value != null && float.TryParse(value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed) ? Mathf.Clamp01(parsed / 100f) : 1f;
        }
        internal static void Dispose()
        {
            // Disposing the voices makes their Read return 0 before the device is stopped and
            // released.
            foreach (Voice voice in voices) voice.Dispose(); voices.Clear(); if (output != null) { output.Stop(); output.Dispose(); } output = null; volume = null;
        }
    }
}
