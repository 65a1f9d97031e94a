/*
 * Plays two short non-spatial feedback sounds, a clap click and a longer sonar chirp, through one
 * hidden audio source that survives scene loads. Both clips are synthesized on first play, and the
 * source object is rebuilt whenever Unity has destroyed it. Failures are caught and sent to the
 * warning callback, and a repeated identical message is held back until a play succeeds. Dispose
 * stops playback, destroys the object and both clips, and turns later calls into no-ops.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Echolocation;

/// <summary>Small local 2D feedback voice owned separately from the spatial pulse.</summary>
internal sealed class PulseAudio : IDisposable
{
    private const int SampleRate = 44100;
    private readonly Action<string> _warning;
    private GameObject _object; private AudioSource _source; private AudioClip _clap, _pulse;
    private string _lastWarning; private bool _disposed;
    internal string Status { get; private set; } = "Ready for clap feedback";
    internal PulseAudio(Action<string> warning) => _warning = warning;
    internal void PlayClap(float volume) => Play(false, volume);
    internal void PlayPulse(float volume) => Play(true, volume);

    private void Play(bool pulse, float volume)
    {
        if (_disposed || !float.IsFinite(volume) || volume <= 0f) return;
        // Volume is capped at 1. Clearing _lastWarning on success lets the same failure be
        // reported again later.
        try { EnsureAssets(); _source.PlayOneShot(pulse ? _pulse : _clap, Math.Min(volume, 1f)); Status = pulse ? "Sonar chirp played" : "First clap accepted"; _lastWarning = null; }
        catch (Exception ex)
        {
            Status = "Clap feedback unavailable";
            string message = "Clap feedback unavailable: " + ex.Message;
            if (message != _lastWarning) { _lastWarning = message; _warning(message); }
        }
    }

    private void EnsureAssets()
    {
        // Each clip is built only while its field is null, so later calls reuse it.
        _clap ??= CreateClip("Echolocation.Clap", false);
        _pulse ??= CreateClip("Echolocation.Sonar", true);
        // Unity's overloaded null check also catches destroyed objects, so either half going
        // missing rebuilds both.
        if (_source == null || _object == null)
        {
            DestroyOwned(_object);
            _object = new GameObject("Echolocation.PulseAudio")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            UnityEngine.Object.DontDestroyOnLoad(_object);
            _source = _object.AddComponent<AudioSource>();
            if (_source == null) throw new InvalidOperationException("Could not create the audio source.");
            // A spatialBlend of 0 makes the sound 2D. Ignoring listener pause keeps it audible
            // while the game is paused.
            _source.playOnAwake = false; _source.loop = false; _source.spatialBlend = 0f; _source.dopplerLevel = 0f;
            _source.priority = 32; _source.volume = 1f; _source.mute = false; _source.ignoreListenerPause = true;
        }
    }

    private static AudioClip CreateClip(string name, bool pulse)
    {
        // The sonar clip runs 0.35 s (about 15,435 samples) and the clap 0.055 s (about 2,425
        // samples), both mono at 44.1 kHz.
        int length = (int)(SampleRate * (pulse ? .35f : .055f));
        AudioClip clip = AudioClip.Create(name, length, 1, SampleRate, false);
        if (clip == null) throw new InvalidOperationException("Could not create a feedback clip.");
        try
        {
            var samples = new Il2CppStructArray<float>(length);
            double duration = (length - 1) / (double)SampleRate, start = pulse ? 1250 : 1800, end = pulse ? 430 : 1000;
            for (int i = 0; i < length; ++i)
            {
                double time = i / (double)SampleRate, progress = time / duration;
                // The phase is the integral of a frequency that sweeps linearly from start to end
                // Hz over the clip: 1250 to 430 for the sonar, 1800 to 1000 for the clap.
                double phase = 2 * Math.PI * (start * time + .5 * (end - start) * time * time / duration);
                // The attack rises over the first 6 ms and the decay falls across the whole clip.
                // Both are squared below to soften the edges.
                double attack = Math.Sin(Math.Min(1, time / .006) * Math.PI * .5), decay = Math.Sin((1 - progress) * Math.PI * .5);
                double envelope = attack * attack * decay * decay;
                // Mixes 82% fundamental with 18% second harmonic, then scales by 0.65 for the
                // sonar or 0.34 for the clap.
                double wave = Math.Sin(phase) * .82 + Math.Sin(phase * 2) * .18;
                samples[i] = (float)(wave * envelope * (pulse ? .65 : .34));
            }
            if (!clip.SetData(samples, 0)) throw new InvalidOperationException("Unity rejected the feedback audio samples.");
            return clip;
        }
        catch { DestroyOwned(clip); throw; }
    }

    internal void Stop()
    {
        if (_disposed) return;
        try { if (_source != null) _source.Stop(); } catch { /* Unity teardown owns invalid state */ }
        Status = "Ready for clap feedback";
    }

    private static void DestroyOwned(UnityEngine.Object value)
    {
        try { if (value != null) UnityEngine.Object.Destroy(value); }
        catch { /* repeated teardown is harmless */ }
    }
    public void Dispose()
    {
        if (_disposed) return;
        // Runs before _disposed is set, because Stop returns early once disposed.
        Stop();
        _disposed = true; DestroyOwned(_object); DestroyOwned(_clap); DestroyOwned(_pulse);
        _object = null; _source = null; _clap = _pulse = null; Status = "Clap feedback disposed";
    }
}
