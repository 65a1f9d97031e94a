/*
 * Measures how loud other players' footstep AudioSources are and turns audible readings into world
 * echo events. Each Tick, at most once every 0.05 s, Collect rebuilds the list of sources from the
 * targets' footstep components, keeping per-source State keyed by AudioSource instance ID across
 * ticks. A round-robin cursor then reads output data from up to eight qualifying sources. Each
 * reading is scaled by source volume, listener volume and distance rolloff, then compared with a
 * threshold. Readings that pass go to observeSound, and to emit only when that source's own gate
 * allows. RecentlyAudible lets other inputs ask whether a target was heard in the last half
 * second.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Audio;
using UnityEngine;

namespace Echolocation;

/// <summary>Samples current non-local Marrow footstep AudioSources without replacing or muting them.</summary>
internal sealed class RemoteFootstepInput
{
    private const int SampleCount = 256;
    private const int ReadsPerTick = 8;
    private const float SampleInterval = 0.05f;
    /// <summary>
    /// Reused sample buffer for GetOutputData; its length is the count the RMS below averages over.
    /// </summary>
    private readonly Il2CppStructArray<float> _samples = new(SampleCount);
    /// <summary>
    /// Survives between ticks so each source keeps its gate and LastAudible; entries not seen in a
    /// Collect pass are dropped.
    /// </summary>
    private readonly Dictionary<int, State> _states = [];
    /// <summary>
    /// Only the sources accepted in the current Collect pass, in target order.
    /// </summary>
    private readonly List<State> _sources = [];
    private readonly HashSet<int> _seen = [];
    private readonly List<int> _removed = [];
    private readonly Settings _settings;
    private readonly Action<string> _warning;
    /// <summary>
    /// With more than eight usable sources, the next tick continues from here instead of always
    /// reading the first ones.
    /// </summary>
    private int _cursor;
    /// <summary>
    /// Both counters accumulate from the last Reset and are used only in Status.
    /// </summary>
    private int _audibleSamples;
    private float _peak;
    private float _nextTick;
    private float _lastTick;
    private float _nextWarning;

    internal string Status { get; private set; } = "Remote footsteps waiting for players";

    internal RemoteFootstepInput(Settings settings, Action<string> warning)
    {
        _settings = settings;
        _warning = warning;
    }

    internal void Tick(
        float now,
        Vector3 head,
        IReadOnlyList<PlayerTarget> targets,
        Action<EchoEvent> emit,
        Action<EchoEvent> observeSound)
    {
        // Disabling footsteps or passing an invalid time or head position discards all per-source
        // state.
        if (!_settings.FootstepsEnabled || !float.IsFinite(now) || now < 0f || !PlayerTarget.Finite(head))
        {
            Reset();
            Status = _settings.FootstepsEnabled ? "Remote footsteps waiting for player" : "Remote footsteps disabled";
            return;
        }

        // A clock that went backwards is treated as a fresh start.
        if (now < _lastTick)
            Reset();
        if (now < _nextTick)
            return;
        _lastTick = now;
        _nextTick = now + SampleInterval;
        Collect(targets, now);
        int attempts = 0;
        int reads = 0;
        // Each source is visited at most once per tick, and only sources that pass the checks
        // count toward the eight reads.
        while (attempts++ < _sources.Count && reads < ReadsPerTick)
        {
            if (_cursor >= _sources.Count)
                _cursor = 0;
            State state = _sources[_cursor++];
            try
            {
                AudioSource source = state.Source;
                // Skips sources shared by several players, sources no longer owned or reassigned
                // on the footstep, and those that are silent, looping, mostly 2D (spatialBlend
                // below 0.5) or paused with the listener.
                if (state.Ambiguous || !Owns(state.Footstep, state.Owner) || state.Footstep.source != source || source == null ||
                    !source.isActiveAndEnabled || !source.isPlaying || source.isVirtual || source.mute ||
                    source.volume <= 0f || source.spatialBlend < 0.5f || source.loop ||
                    (AudioListener.pause && !source.ignoreListenerPause))
                    continue;
                Vector3 position = source.transform.position;
                if (!PlayerTarget.Finite(position))
                    continue;
                float distance = Vector3.Distance(position, head);
                float maximum = Math.Clamp(_settings.WorldRange, 1f, 3000f);
                if (!float.IsFinite(distance) || distance > maximum)
                    continue;
                reads++;
                // Zeroing first keeps a previous source's samples out of this sum.
                for (int i = 0; i < SampleCount; i++)
                    _samples[i] = 0f;
                source.GetOutputData(_samples, 0);
                double square = 0d;
                for (int i = 0; i < SampleCount; i++)
                {
                    double value = _samples[i];
                    square += value * value;
                }
                float baseline = source.ignoreListenerVolume ? 1f : Mathf.Clamp01(AudioListener.volume);
                // For example, RMS 0.02, volume 0.8, listener baseline 1 and rolloff 0.5 give a
                // meter of 0.008.
                float meter = (float)Math.Sqrt(square / SampleCount) * source.volume * baseline *
                    Rolloff(source, distance);
                // Sensitivity divides the threshold, so SoundThreshold 0.01 at sensitivity 4
                // becomes 0.0025.
                float threshold = Math.Clamp(_settings.SoundThreshold, 0.0001f, 1f) /
                    Math.Clamp(_settings.RemoteFootstepSensitivity, 1f, 12f);
                // The peak is taken before the threshold test so Status also reflects quiet
                // sources.
                if (float.IsFinite(meter))
                    _peak = Math.Max(_peak, meter);
                if (!float.IsFinite(meter) || !float.IsFinite(threshold) || meter < threshold)
                    continue;
                state.LastAudible = now;
                _audibleSamples++;
                // The meter scales from zero to five times the threshold onto 0.3–1. Meter 0.008
                // over threshold 0.0025 gives ratio 0.64 and strength about 0.75. Since meter is
                // at least the threshold here, strength is never below 0.44.
                float strength = Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(meter / (threshold * 5f)));
                EchoEvent sound = new(position, strength, EchoKind.World, now, -1, source, null);
                // Every audible reading is observed; only emission is held back by the per-source
                // cooldown, clamped to 0.1–10 s.
                observeSound(sound);
                if (state.Gate.TryFire(now, meter, threshold, Math.Clamp(_settings.SoundCooldown, 0.1f, 10f)))
                    emit(sound);
            }
            catch (Exception exception)
            {
                // A failing source is skipped for this tick and the loop carries on with the rest.
                Warn(now, exception);
            }
        }

        Status = $"Remote footstep audio: {_sources.Count} sources; {reads}/{ReadsPerTick} reads; " +
            $"{_audibleSamples} audible samples; peak={_peak:F5}";
    }

    /// <summary>
    /// True only for an unambiguous source owned by this exact target object whose last audible
    /// reading is no more than 0.5 s old and not ahead of now. Sources never heard keep LastAudible
    /// at negative infinity and never match.
    /// </summary>
    internal bool RecentlyAudible(PlayerTarget target, float now)
    {
        foreach (State state in _sources)
        {
            if (ReferenceEquals(state.Owner, target) && !state.Ambiguous && state.Source != null &&
                now >= state.LastAudible && now - state.LastAudible <= 0.5f)
                return true;
        }

        return false;
    }

    private void Collect(IReadOnlyList<PlayerTarget> targets, float now)
    {
        _sources.Clear();
        _seen.Clear();
        // At most 32 targets and 32 footstep components per target are examined.
        int targetCount = Math.Min(32, targets.Count);
        for (int target = 0; target < targetCount; target++)
        {
            PlayerTarget player = targets[target];
            for (int index = 0; index < Math.Min(32, player.Footsteps.Length); index++)
            {
                try
                {
                    FootstepSFX footstep = player.Footsteps[index];
                    if (!Owns(footstep, player))
                        continue;
                    AudioSource source = footstep.source;
                    if (source == null)
                        continue;
                    int instance = source.GetInstanceID();
                    // A source met twice in one pass is marked ambiguous if the owners differ, so
                    // it is never sampled or attributed. Its state already exists because its
                    // first sighting stored it.
                    if (!_seen.Add(instance))
                    {
                        if (!ReferenceEquals(_states[instance].Owner, player))
                            _states[instance].Ambiguous = true;
                        continue;
                    }
                    // A reused instance ID with a different source or owner gets a fresh State,
                    // which resets its gate and LastAudible.
                    if (!_states.TryGetValue(instance, out State state) || state.Source != source || !ReferenceEquals(state.Owner, player))
                    {
                        state = new State { Source = source, Owner = player };
                        _states[instance] = state;
                    }
                    state.Footstep = footstep;
                    // Ambiguity is cleared at each first sighting, so it lasts only while the
                    // duplicate keeps appearing.
                    state.Ambiguous = false;
                    _sources.Add(state);
                }
                catch (Exception exception)
                {
                    Warn(now, exception);
                }
            }
        }

        // IDs are gathered first because the dictionary cannot be changed while its keys are
        // enumerated.
        _removed.Clear();
        foreach (int instance in _states.Keys)
        {
            if (!_seen.Contains(instance))
                _removed.Add(instance);
        }
        foreach (int instance in _removed)
            _states.Remove(instance);
        // Keeps the cursor in range after the list shrinks.
        if (_cursor >= _sources.Count)
            _cursor = 0;
    }

    /// <summary>
    /// The owner must be alive, and the footstep must be active and the owner's root or one of its
    /// descendants.
    /// </summary>
    private static bool Owns(FootstepSFX footstep, PlayerTarget owner) =>
        footstep != null && owner.Alive && footstep.gameObject.activeInHierarchy &&
        (footstep.transform == owner.Root || footstep.transform.IsChildOf(owner.Root));

    /// <summary>
    /// Returns 1 inside minDistance. Linear mode falls to 0 at maxDistance; every other mode uses
    /// minDistance divided by the distance capped at maxDistance. With min 1, max 20 and distance
    /// 5, that gives about 0.79 linear and 0.2 otherwise.
    /// </summary>
    private static float Rolloff(AudioSource source, float distance)
    {
        float minimum = Math.Max(source.minDistance, 0.01f);
        // Keeps the linear denominator above zero.
        float maximum = Math.Max(source.maxDistance, minimum + 0.01f);
        if (distance <= minimum)
            return 1f;
        if (source.rolloffMode != AudioRolloffMode.Linear)
            return Mathf.Clamp01(minimum / Math.Min(distance, maximum));
        return Mathf.Clamp01(1f - ((distance - minimum) / (maximum - minimum)));
    }

    /// <summary>
    /// Shows at most one warning every 10 s, using the innermost exception's message.
    /// </summary>
    private void Warn(float now, Exception exception)
    {
        if (now < _nextWarning)
            return;
        _nextWarning = now + 10f;
        _warning("Remote footstep source unavailable: " + exception.GetBaseException().Message);
    }

    internal void Reset()
    {
        _states.Clear();
        _sources.Clear();
        _seen.Clear();
        _removed.Clear();
        _cursor = 0;
        _nextTick = _lastTick = 0f;
        _audibleSamples = 0;
        _peak = 0f;
        Status = "Remote footsteps waiting for players";
    }

    private sealed class State
    {
        internal AudioSource Source;
        internal FootstepSFX Footstep;
        internal PlayerTarget Owner;
        internal bool Ambiguous;
        /// <summary>
        /// One gate per source, so one player's cooldown does not suppress another player's
        /// footsteps.
        /// </summary>
        internal readonly PulseGate Gate = new();
        internal float LastAudible = float.NegativeInfinity;
    }
}
