/*
 * Turns microphone input into a level meter and microphone echo events. MicrophoneAccess gates
 * standalone capture on the Android record-audio permission, asking once and latching any API
 * failure. MicrophoneInput.Tick runs at most every 0.05 s. On each due poll it lets the Fusion
 * bridge discover and tick remote sources, then takes a local level. That level comes from the
 * bridge, or, when standalone capture is allowed, from the RMS of the newest window of a looping
 * one-second Unity microphone clip. A PulseGate decides whether the level fires an echo, Restart
 * and ReleaseMicrophone return capture to its unstarted state, and Dispose turns later ticks into
 * no-ops.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Android;

namespace Echolocation;

/// <summary>
/// Tracks the Android record-audio permission; off standalone builds it reports ready without
/// asking.
/// </summary>
internal sealed class MicrophoneAccess
{
    /// <summary>
    /// Set on the first request so the permission dialog is asked for at most once per instance.
    /// </summary>
    private bool _requested;
    /// <summary>
    /// Latched when the permission API throws; Ready then returns false from then on without
    /// calling it again.
    /// </summary>
    private bool _unavailable;

    internal string Status { get; private set; } = "Microphone permission needed in headset app settings";

    internal bool Ready()
    {
        if (!RuntimePlatformInfo.Standalone) return true;
        if (_unavailable) return false;
        try
        {
            return AndroidReady();
        }
        catch (Exception)
        {
            _unavailable = true;
            Status = "Headset microphone permission API unavailable";
            return false;
        }
    }

    /// <summary>
    /// Kept out of line so the Android permission types are only touched when this method runs,
    /// letting the try in Ready catch a failure to use them.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool AndroidReady()
    {
        if (Permission.HasUserAuthorizedPermission("android.permission.RECORD_AUDIO"))
            return true;
        if (!_requested)
        {
            _requested = true;
            Permission.RequestUserPermission("android.permission.RECORD_AUDIO");
        }
        return false;
    }
}

/// <summary>
/// Polls one capture device at 20 Hz. When standalone capture is allowed the
/// Unity microphone is used; otherwise the level comes from the Fusion bridge.
/// </summary>
internal sealed class MicrophoneInput : IDisposable
{
    private const float PollInterval = 0.05f;
    /// <summary>
    /// Window length in interleaved samples; it is divided by the clip's channel count to get
    /// frames per window.
    /// </summary>
    private const int BufferSamples = 2048;
    private readonly Settings _settings;
    private readonly Action<string> _warning;
    private readonly FusionBridge _fusion;
    private readonly PulseGate _gate = new();
    private readonly MicrophoneAccess _access = new();
    private Il2CppStructArray<float> _samples;
    private AudioClip _clip;
    private string _device;
    /// <summary>
    /// Starts at int.MinValue so the first standalone poll always sees a changed index and calls
    /// Restart.
    /// </summary>
    private int _selectedIndex = int.MinValue;
    private bool _ownsRecording;
    private bool _disposed;
    /// <summary>
    /// _lastPosition is -1 while no clip records; _capturedFrames counts frames written since
    /// capture began, capped at the clip length.
    /// </summary>
    private int _lastPosition = -1, _capturedFrames;
    private float _nextPoll, _nextAttempt;
    private string _lastWarning;
    internal float Level { get; private set; }
    internal bool HasLevel { get; private set; }
    internal string Status { get; private set; } = "Starting microphone input";
    /// <summary>Unity time represented by the last accepted meter sample.</summary>
    internal float SampleTime { get; private set; } = float.NegativeInfinity;
    internal string FusionDiagnostics => _fusion.Diagnostics;

    internal MicrophoneInput(Settings settings, Action<string> warning,
        ScanCoverage coverage)
    {
        _settings = settings; _warning = warning;
        _fusion = new FusionBridge(settings, warning, coverage);
    }

    internal void Tick(float now, Vector3 head, Action<EchoEvent> emit,
        Action<EchoEvent> observeSound = null, bool meterOnly = false)
    {
        // Ticks arriving before _nextPoll change nothing, and a disposed instance never polls.
        if (_disposed || now < _nextPoll) return;
        _nextPoll = now + PollInterval;
        SampleTime = now;
        // Cleared each poll and set again only by a successful standalone read or by the bridge
        // reporting a local level.
        HasLevel = false;
        _fusion.Discover(now);
        // Remote sources are processed before the early returns below, so they keep running when
        // the local meter is off.
        _fusion.TickRemote(now, head, emit, observeSound,
            !meterOnly);
        if (meterOnly && !_settings.AnyVoiceMeter)
        {
            ReleaseMicrophone(); Level = 0f;
            Status = "Voice meter off in scanner mode";
            return;
        }
        if (!VoiceMeterPlacement.Sample(
                _settings.MicrophoneEnabled, _settings.AnyVoiceMeter))
        {
            ReleaseMicrophone(); Level = 0f; _gate.Reset();
            Status = "Microphone echoes disabled";
            return;
        }
        if (!_fusion.CanUseStandalone)
        {
            // Leave capture to the Fusion bridge and read its local level.
            ReleaseMicrophone();
            Level = _fusion.ReadLocalLevel();
            HasLevel = _fusion.LocalLevelAvailable;
            Status = _fusion.Status;
        }
        else
        {
        // Without permission the clip is released and the gate reset, so capture starts fresh once
        // access is granted.
        if (!_access.Ready()) { ReleaseMicrophone(); Level = 0f; _gate.Reset(); Status = _access.Status; return; }
        // Restart also zeroes _nextAttempt, so the newly selected device is tried on this same
        // poll.
        if (_selectedIndex != _settings.MicrophoneDeviceIndex) Restart();
        _selectedIndex = _settings.MicrophoneDeviceIndex;
        Level = ReadStandalone(now);
        }
        if (VoiceMeterPlacement.EmitsEcho(
                _settings.MicrophoneEnabled, meterOnly) &&
            _gate.TryFire(now, Level, _settings.MicThreshold,
                _settings.MicCooldown))
        {
            // Scales against four times the threshold: with threshold 0.05, level 0.1 gives 0.1 /
            // 0.2 = 0.5 and level 0.3 clamps to 1; the 0.01 floor avoids dividing by a zero
            // threshold.
            float amplitude = Mathf.Clamp01(Level / Mathf.Max(0.01f, _settings.MicThreshold * 4f));
            emit(new EchoEvent(head, amplitude, EchoKind.Microphone, now));
        }
    }

    internal void Restart()
    {
        HasLevel = false;
        SampleTime = float.NegativeInfinity;
        ReleaseMicrophone();
        _gate.Reset();
        _fusion.Reset();
        _nextAttempt = 0f; _nextPoll = 0f; _lastWarning = null; Level = 0f;
    }

    private float ReadStandalone(float now)
    {
        try
        {
            if (!_ownsRecording)
            {
                // Device starts are tried at most every 5 s; the deadline moves before trying, so
                // each failed start also waits.
                if (now < _nextAttempt) return 0f;
                _nextAttempt = now + 5f;
                if (RuntimePlatformInfo.Standalone)
                {
                    // Probe the device list first; on the headset it can
                    // fail while microphone access is unavailable.
                    try
                    {
                        _ = Microphone.devices[0];
                    }
                    catch
                    {
                        Status = "Headset microphone unavailable; check app permission";
                        return 0f;
                    }
                }
                var devices = Microphone.devices;
                if (devices == null || devices.Length == 0)
                {
                    Status = "No microphone found"; return 0f;
                }
                int idx = _settings.MicrophoneDeviceIndex;
                // -1 selects the default device through a null name; values below -1 or past the
                // list are rejected.
                if (idx >= devices.Length || idx < -1)
                {
                    Status = "Microphone device index is out of range";
                    WarnOnce(Status);
                    return 0f;
                }
                _device = idx < 0 ? null : devices[idx];
                if (Microphone.IsRecording(_device))
                {
                    Status = "Microphone is already owned by another recorder";
                    return 0f;
                }
                // Clamp the preferred 48 kHz rate to the device's range.
                Microphone.GetDeviceCaps(_device, out int minFrequency,
                    out int maxFrequency);
                // With reported bounds 8000 and 44100 the rate becomes 44100; a zero bound is
                // skipped, so a device reporting 0 and 0 gets 48000.
                int frequency = 48000;
                if (minFrequency > 0) frequency = Math.Max(frequency,
                    minFrequency);
                if (maxFrequency > 0) frequency = Math.Min(frequency,
                    maxFrequency);
                // A looping one-second clip holds as many frames as the chosen rate, and its write
                // position wraps every second.
                _clip = Microphone.Start(_device, true, 1, frequency);
                if (!_clip)
                {
                    Status = "Microphone could not start; check input permissions";
                    WarnOnce(Status);
                    return 0f;
                }
                _ownsRecording = true;
                _samples ??= new Il2CppStructArray<float>(BufferSamples);
                _lastPosition = 0; _capturedFrames = 0;
                Status = "Listening: " + (idx < 0 ? "default microphone" : devices[idx]);
                return 0f;
            }
            // Covers a clip destroyed or a device stopped from outside; capture is released and
            // retried after 2 s.
            if (_clip == null || !_clip || !Microphone.IsRecording(_device))
            {
                ReleaseMicrophone();
                Status = "Microphone stopped; retrying"; _nextAttempt = now + 2f; return 0f;
            }
            int pos = Microphone.GetPosition(_device);
            if (pos < 0 || pos == _lastPosition) return 0f;
            int total = _clip.samples, channels = Math.Max(1, _clip.channels);
            int samplesPerChannel = BufferSamples / channels;
            if (total <= samplesPerChannel || samplesPerChannel <= 0) return 0f;
            // A write position below the last one means the loop wrapped: with total 48000, last
            // 47000 and pos 500, newFrames is -46500 + 48000 = 1500.
            int newFrames = pos - _lastPosition; if (newFrames < 0) newFrames += total;
            _capturedFrames = Math.Min(total, _capturedFrames + newFrames);
            _lastPosition = pos;
            // Stay silent until a full analysis window has been recorded
            // since capture began.
            if (_capturedFrames < samplesPerChannel) return 0f;
            // The window ends at the write head: pos 500, a 2048-frame window and total 48000 give
            // (500 - 2048 + 48000) % 48000 = 46452.
            int start = (pos - samplesPerChannel + total) % total;
            if (!_clip.GetData(_samples, start)) return 0f;
            HasLevel = true;
            return VoiceSignal.Rms(_samples.AsSpan());
        }
        catch (Exception ex)
        {
            // Any failure releases the device and backs off 5 s; the warning carries the innermost
            // exception's message.
            ReleaseMicrophone(); Status = "Microphone unavailable; retrying"; _nextAttempt = now + 5f;
            WarnOnce("Microphone input failed: " + ex.GetBaseException().Message);
            return 0f;
        }
    }

    /// <summary>
    /// Stops the device only when this instance started it, then destroys the clip and resets
    /// position tracking; repeated calls do nothing more.
    /// </summary>
    private void ReleaseMicrophone()
    {
        if (_ownsRecording)
        {
            _ownsRecording = false;
            try { if (Microphone.IsRecording(_device)) Microphone.End(_device); }
            catch (Exception ex)
            {
                WarnOnce("Could not release echolocation microphone: " +
                         ex.GetBaseException().Message);
            }
        }
        // The reference test catches null and the Unity bool test catches a clip that was already
        // destroyed.
        if (_clip != null && _clip) { UnityEngine.Object.Destroy(_clip); _clip = null; }
        _lastPosition = -1; _capturedFrames = 0;
    }

    /// <summary>
    /// Suppresses only a repeat of the previous message; a different warning in between, or
    /// Restart, lets it through again.
    /// </summary>
    private void WarnOnce(string message)
    {
        if (_lastWarning == message) return;
        _lastWarning = message;
        _warning(message);
    }

    /// <summary>
    /// Runs once; later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        ReleaseMicrophone();
        _samples = null;
        _fusion.Reset();
    }
}
