/*
 * Watches spatial AudioSources in the scene, measures how loud each is at the head position, and
 * emits World echo events when a sound starts or jumps in level. Tick must be called every frame
 * with the current time and head position. Every 1.5 s it rebuilds a nearest-first list of up to
 * 512 sources, and every 0.05 s it reads a round-robin share of them. RegisterPlayingSource can be
 * called at any moment to queue a just-started source, which Tick then re-reads every 15 ms for up
 * to 0.3 s so short sounds are caught. An optional resolver, with NPC capture as a fallback, can
 * move an event's origin to a surface, and the level is then recomputed at that distance.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Echolocation;

internal sealed class WorldSoundInput : IDisposable
{
    /// <summary>
    /// Cap on tracked sources; Discover keeps the nearest this many and registration evicts the
    /// farthest when full.
    /// </summary>
    private const int MaximumSources = 512;
    /// <summary>
    /// Samples per GetOutputData read; the level is the RMS over this window.
    /// </summary>
    private const int SampleCount = 256;
    /// <summary>
    /// Gap between round-robin sampling passes, also the smallest time step the envelope smoothing
    /// uses.
    /// </summary>
    private const float SampleInterval = .05f;
    private const float DiscoveryInterval = 1.5f;
    /// <summary>
    /// Capacity of the started queue; the oldest entry is dropped to make room.
    /// </summary>
    private const int MaximumStartedSources = 64;
    /// <summary>
    /// Upper bound on reads the started queue may use per Tick, taken from the same budget as
    /// round-robin reads.
    /// </summary>
    private const int StartedReadsPerFrame = 8;
    private const float StartedRetryInterval = .015f;
    private const float StartedRetryLifetime = .3f;
    private readonly Settings _settings;
    private readonly Action<string> _warning;
    private readonly NpcSoundSources _npcSources;
    /// <summary>
    /// Optional callback, given a time and source, that may return a surface whose Origin replaces
    /// the source position.
    /// </summary>
    private readonly Func<float, AudioSource, SoundEmitterSurface?>? _resolveSurface;
    /// <summary>
    /// Reused buffer for every output read, so sampling allocates nothing per call.
    /// </summary>
    private readonly Il2CppStructArray<float> _samples = new(SampleCount);
    /// <summary>
    /// Tracked states, ordered nearest-first after each Discover; registrations append at the end
    /// until the next refresh.
    /// </summary>
    private readonly List<SourceState> _sources = new(MaximumSources);
    /// <summary>
    /// Lookup by instance id; callers also compare the stored Source, so an id now naming another
    /// object gets a fresh state.
    /// </summary>
    private readonly Dictionary<int, SourceState> _byId = new(MaximumSources);
    /// <summary>
    /// Scratch list Discover fills; it replaces _sources only if the whole refresh succeeds.
    /// </summary>
    private readonly List<SourceState> _nextSources = new(MaximumSources);
    /// <summary>
    /// Recently started sources awaiting a loud read, processed ahead of the round-robin pass.
    /// </summary>
    private readonly List<SourceState> _startedSources = new(MaximumStartedSources);
    private int _cursor;
    private int _startedCursor;
    private float _nextDiscovery;
    private float _nextSample;
    private float _nextWarning;
    private bool _disposed;
    /// <summary>
    /// Head position from the last Tick that did work; RegisterPlayingSource and EmitCaptured
    /// measure distance from it.
    /// </summary>
    private Vector3 _lastHead;
    private bool _hasHead;

    public int SourceCount => _sources.Count;
    internal int PendingStartCount => _startedSources.Count;
    public string Status { get; private set; } = "Waiting for nearby sounds";
    /// <summary>
    /// Highest clamped level seen, multiplied by 0.8 each sampling pass, so after five quiet passes
    /// it is about a third of the peak.
    /// </summary>
    public float PeakLevel { get; private set; }

    public WorldSoundInput(
        Settings settings,
        Action<string> warning,
        Func<float, AudioSource, SoundEmitterSurface?>? resolveSurface = null)
    {
        _settings = settings;
        _warning = warning;
        _npcSources = new NpcSoundSources(warning);
        _resolveSurface = resolveSurface;
    }

    /// <summary>
    /// Records a source that has just started playing: its origin (the given surface or its
    /// transform), a state, and a place in the started queue with a 0.3 s retry window.
    /// </summary>
    internal void RegisterPlayingSource(AudioSource source, SoundEmitterSurface? surfaceEmission = null)
    {
        if (_disposed || !_settings.WorldSoundEnabled)
        {
            return;
        }

        float now = Time.unscaledTime;
        try
        {
            // A non-finite time would poison the retry schedule, so such calls are ignored.
            if (!float.IsFinite(now) || !Eligible(source))
            {
                return;
            }

            Vector3 origin = surfaceEmission?.Origin ?? source.transform.position;
            // Until the first working Tick there is no head position, so the distance counts as
            // zero and any source passes the range check.
            float distanceSquared = _hasHead ? (origin - _lastHead).sqrMagnitude : 0;
            float range = Mathf.Clamp(_settings.WorldRange, 1, 3000);
            bool resolveSurface = surfaceEmission is null && _resolveSurface is not null;
            // An out-of-range source is still kept when the resolver may later move it to a nearer
            // surface.
            if (!float.IsFinite(distanceSquared) || (distanceSquared > range * range && !resolveSurface))
            {
                return;
            }

            int id = source.GetInstanceID();
            if (!_byId.TryGetValue(id, out SourceState? state) ||
                state.Source != source)
            {
                // When full, the entry with the largest last recorded distance is evicted from the
                // list, the id map and the started queue; this is a linear scan over all 512
                // entries.
                if (_sources.Count == MaximumSources)
                {
                    int farthest = 0;
                    for (int index = 1; index < _sources.Count; index++)
                    {
                        if (_sources[index].DistanceSquared > _sources[farthest].DistanceSquared)
                        {
                            farthest = index;
                        }
                    }
                    SourceState removed = _sources[farthest];
                    if (removed.Source != null)
                    {
                        _byId.Remove(removed.Source.GetInstanceID());
                    }
                    _startedSources.Remove(removed);
                    _sources.RemoveAt(farthest);
                }
                state = new SourceState(source);
                _sources.Add(state);
                _byId[id] = state;
            }

            AudioClip? clip = source.clip;
            // Repeated notifications in the same frame for the same clip at an origin within 1 mm
            // (0.000001 squared) keep the existing onset state instead of resetting it.
            bool sameStart = state.LastNotification == now &&
                state.PlaybackClip == clip &&
                (state.PlaybackOrigin - origin).sqrMagnitude < .000001f;
            state.LastNotification = now;
            state.DistanceSquared = distanceSquared;
            // A genuine new start clears onset state and the last fire time, so the next loud read
            // can fire at once regardless of cooldown.
            if (!sameStart)
            {
                state.Silence();
                state.LastFire = float.NegativeInfinity;
            }
            state.HasPlayback = true;
            state.PlaybackOrigin = origin;
            state.PlaybackTime = now;
            state.PlaybackClip = clip;
            state.PlaybackSurface = surfaceEmission;
            // A new playback may resolve its surface again even if the previous one already tried.
            state.PlaybackResolutionAttempted = false;
            // The first retry read happens 15 ms after registration, and the entry expires 0.3 s
            // later, so it gets at most about twenty reads.
            state.RetryUntil = now + StartedRetryLifetime;
            state.NextRetry = now + StartedRetryInterval;
            if (!_startedSources.Contains(state))
            {
                if (_startedSources.Count == MaximumStartedSources)
                {
                    _startedSources.RemoveAt(0);
                }

                _startedSources.Add(state);
            }
        }
        catch (Exception exception)
        {
            WarnOnce(now, "A started audio source became unavailable: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Runs the started queue first, then on sampling passes refreshes the discovered list and
    /// reads a round-robin slice, emitting at most one event from sources without a pending
    /// playback: the strongest.
    /// </summary>
    public void Tick(
        float now,
        Vector3 head,
        Action<EchoEvent> emit,
        Action<EchoEvent>? observeSound = null)
    {
        if (_disposed)
        {
            return;
        }
        // Turning world sound off clears all tracking once and then only updates the status.
        if (!_settings.WorldSoundEnabled)
        {
            if (_sources.Count != 0)
            {
                Reset();
            }

            Status = "World sound disabled";
            return;
        }

        bool discover = now >= _nextSample;
        // Between sampling passes with nothing queued the call does no work and leaves the stored
        // head position unchanged.
        if (!discover && _startedSources.Count == 0)
        {
            return;
        }
        _lastHead = head;
        _hasHead = true;
        if (discover)
        {
            _nextSample = now + SampleInterval;
            PeakLevel *= .8f;
            // Discovery only happens on a sampling pass, so its real period is 1.5 s rounded up to
            // the next pass.
            if (now >= _nextDiscovery)
            {
                _nextDiscovery = now + DiscoveryInterval;
                Discover(now, head);
            }
        }

        int emitted = 0;
        int visited = 0;
        // The read budget comes from settings, clamped 1 to 64; the started queue may use at most
        // min(budget, 8) of it and round-robin reads use what remains.
        int maximum = Mathf.Clamp(_settings.SourcesPerTick, 1, MaximumStartedSources);
        EchoEvent capturedEvent = default;
        SourceState? capturedSource = null;
        int startedVisited = 0;
        // Snapshotting the count bounds the loop to one visit per entry present at the start, even
        // though removals shift later entries down.
        int startedCount = _startedSources.Count;
        while (_startedSources.Count > 0 &&
               startedVisited++ < startedCount &&
               emitted < Math.Min(maximum, StartedReadsPerFrame))
        {
            if (_startedCursor >= _startedSources.Count)
            {
                _startedCursor = 0;
            }
            int index = _startedCursor;
            SourceState state = _startedSources[index];
            // Expired or destroyed entries are dropped without advancing the cursor, because the
            // next entry slides into the same index.
            if (now > state.RetryUntil || state.Source == null)
            {
                ClearPlayback(state);
                _startedSources.RemoveAt(index);
                continue;
            }
            if (now < state.NextRetry)
            {
                _startedCursor++;
                continue;
            }
            state.NextRetry = now + StartedRetryInterval;
            // A loud read ends the retry phase, so the entry leaves the queue.
            if (SampleSource(state, now, head, emit, observeSound, ref emitted,
                    ref capturedEvent, ref capturedSource))
            {
                _startedSources.RemoveAt(index);
                continue;
            }
            _startedCursor++;
        }

        // Round-robin reads only run on sampling passes, and each tracked source is visited at
        // most once per Tick.
        while (discover && visited < _sources.Count && emitted < maximum)
        {
            if (_cursor >= _sources.Count)
            {
                _cursor = 0;
            }
            SourceState state = _sources[_cursor++];
            visited++;
            // Sources already read this Tick by the started queue, and pending playbacks not yet
            // due a retry, are left to the started loop.
            if (state.LastVisit == now ||
                (state.HasPlayback && now < state.NextRetry))
            {
                continue;
            }

            SampleSource(state, now, head, emit, observeSound, ref emitted,
                ref capturedEvent, ref capturedSource);
        }

        // The deferred strongest event is emitted only if its source is still active, since other
        // reads happened after it was chosen.
        if (capturedSource is not null)
        {
            try
            {
                AudioSource? source = capturedSource.Source;
                if (source != null && source.isActiveAndEnabled)
                {
                    EmitCaptured(capturedSource, capturedEvent, emit);
                }
            }
            catch (Exception exception)
            {
                capturedSource.Silence();
                WarnOnce(now, "A world audio source became unavailable: " + exception.GetType().Name);
            }
        }
        Status = _sources.Count == 0
            ? "No nearby 3D audio sources"
            : "Listening to nearby 3D sounds";
    }

    /// <summary>
    /// Reads one source, updates its onset state, and either emits (pending playback) or offers its
    /// event as the tick's strongest; returns whether the level reached the threshold.
    /// </summary>
    private bool SampleSource(
        SourceState state,
        float now,
        Vector3 head,
        Action<EchoEvent> emit,
        Action<EchoEvent>? observeSound,
        ref int emitted,
        ref EchoEvent strongest,
        ref SourceState? strongestState)
    {
        // Marking the visit first lets the round-robin loop skip a source the started loop already
        // read this Tick.
        state.LastVisit = now;

        try
        {
            AudioSource? source = state.Source;
            // A pending playback goes stale once the source is gone, its clip changes or its
            // window ends, after which the live transform position is used.
            if (state.HasPlayback && (source == null ||
                    source.clip != state.PlaybackClip ||
                    now > state.RetryUntil))
            {
                ClearPlayback(state);
            }
            // Any inaudible read resets onset state, so the next audible read counts as a fresh
            // start.
            if (source == null || !source.isPlaying || source.isVirtual ||
                (AudioListener.pause && !source.ignoreListenerPause) ||
                !Eligible(source))
            {
                state.Silence();
                return false;
            }
            Vector3 origin = state.HasPlayback
                ? state.PlaybackOrigin
                : source.transform.position;
            float distance = Vector3.Distance(origin, head);
            // An unresolved playback skips the range test here because resolution may move it
            // closer; the test is repeated after resolving.
            bool deferred = state.HasPlayback && state.PlaybackSurface is null &&
                !state.PlaybackResolutionAttempted && _resolveSurface is not null;
            if ((!float.IsFinite(distance) ||
                    (distance > Mathf.Clamp(_settings.WorldRange, 1, 3000) && !deferred)))
            {
                state.Silence();
                return false;
            }
            // The budget counts reads, not events, so quiet sources also use it.
            emitted++;

            source.GetOutputData(_samples, 0);
            double energy = 0;
            for (int index = 0; index < SampleCount; index++)
            {
                float sample = _samples[index];
                energy += sample * sample;
            }
            // Level is RMS times source volume times listener volume; for example samples of ±0.5
            // give RMS 0.5, and with source volume 0.8 and listener volume 1 the raw level is 0.4.
            double mean = energy / SampleCount;
            float listenerVolume = source.ignoreListenerVolume ? 1 : AudioListener.volume;
            float raw = (float)Math.Sqrt(mean) * source.volume * Mathf.Clamp01(listenerVolume);
            if (!float.IsFinite(raw))
            {
                raw = 0;
            }
            state.RawLevel = raw;
            float threshold = Mathf.Clamp(_settings.SoundThreshold, .0001f, 1);
            // The resolver runs at most once per playback and only when the raw level already
            // reaches the threshold, so quiet starts never cost a resolution.
            if (deferred && raw >= threshold)
            {
                state.PlaybackResolutionAttempted = true;
                state.PlaybackSurface = _resolveSurface!(now, source);
                Vector3? resolved = state.PlaybackSurface?.Origin;
                if (resolved.HasValue)
                {
                    origin = state.PlaybackOrigin = resolved.Value;
                    distance = Vector3.Distance(origin, head);
                    state.DistanceSquared = (origin - head).sqrMagnitude;
                }
            }
            if (distance > Mathf.Clamp(_settings.WorldRange, 1, 3000))
            {
                state.Silence();
                return false;
            }
            // Rolloff turns the level at the source into an estimate at the head distance, clamped
            // to 0..1.
            float level = raw * EstimateRolloff(source, distance);
            if (!float.IsFinite(level))
            {
                level = 0;
            }
            level = Mathf.Clamp01(level);
            PeakLevel = Mathf.Max(PeakLevel, level);
            bool loud = level >= threshold;
            // Strength maps 0 to 5× threshold onto 0.3 to 1; with threshold 0.02 and level 0.05
            // the ratio is 0.5, giving 0.65.
            float strength = Mathf.Lerp(.3f, 1,
                Mathf.Clamp01(level / (threshold * 5)));
            // A pending playback keeps its start time so the event reflects when the sound began
            // rather than when it was read.
            EchoEvent sound = new(origin, strength, EchoKind.World,
                state.HasPlayback ? state.PlaybackTime : now, -1, source);
            if (loud)
            {
                // The observer sees every loud read stamped with the current time, whether or not
                // it fires.
                observeSound?.Invoke(sound.WithTime(now));
            }
            float cooldown = Mathf.Clamp(_settings.SoundCooldown, .1f, 10);
            bool freshStart = !state.WasPlaying;
            // Hysteresis: the source re-arms only after falling below 55% of the threshold, which
            // stops a hovering level from firing repeatedly.
            if (level < threshold * .55f)
            {
                state.Armed = true;
            }
            // A spike lets a source fire again without going quiet first: it must exceed 1.9× the
            // previous read, 1.6× the envelope and 1.2× the threshold.
            bool spike = level > state.LastLevel * 1.9f &&
                level > state.Envelope * 1.6f &&
                level >= threshold * 1.2f;
            // Firing needs a loud read that is armed, fresh or a spike, and the cooldown (clamped
            // 0.1 to 10 s) since the last fire.
            bool fire = loud && (state.Armed ||
                freshStart ||
                spike) && now - state.LastFire >= cooldown;
            // Exponential smoothing with a 0.6 s time constant and the step clamped to 0.05..2 s:
            // a 0.05 s step moves the envelope about 8% toward the level, a 0.6 s step about 63%.
            state.Envelope = Mathf.Lerp(state.Envelope,
                level,
                1 - Mathf.Exp(-Mathf.Clamp(now - state.LastSample, SampleInterval, 2) / .6f));
            state.LastLevel = level;
            state.LastSample = now;
            state.WasPlaying = true;

            if (fire)
            {
                state.Armed = false;
                state.LastFire = now;
                // Pending playbacks emit right away; other fires compete, and only the strongest
                // is emitted at the end of Tick.
                if (state.HasPlayback)
                {
                    EmitCaptured(state, sound, emit);
                }
                else if (strongestState is null || sound.Strength > strongest.Strength)
                {
                    strongest = sound;
                    strongestState = state;
                }
            }
            // A loud read uses up the pending playback whether or not it fired, so later reads
            // track the live transform.
            if (loud)
            {
                ClearPlayback(state);
            }
            return loud;
        }
        catch (Exception exception)
        {
            state.Silence();
            WarnOnce(now, "A world audio source became unavailable: " + exception.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Chooses the final origin from the stored surface, else the resolver when it hasn't been
    /// tried, else an NPC capture, then re-checks range and threshold at that origin before
    /// emitting.
    /// </summary>
    private void EmitCaptured(SourceState state, EchoEvent echo, Action<EchoEvent> emit)
    {
        AudioSource? source = state.Source;
        SoundEmitterSurface? surface = state.HasPlayback ? state.PlaybackSurface : null;
        if (surface is null &&
            (!state.HasPlayback || !state.PlaybackResolutionAttempted))
        {
            surface = _resolveSurface?.Invoke(echo.Time, source);
        }
        NpcSoundEmission? npcEmission = surface as NpcSoundEmission;
        if (surface is null)
        {
            npcEmission = _npcSources.Capture(echo.Time, source);
            surface = npcEmission;
        }
        Vector3 origin = surface?.Origin ?? echo.Origin;
        float strength = echo.Strength;
        // When a surface moves the origin, the level is recomputed from the stored raw level at
        // the new distance, and the event is dropped if out of range or below threshold.
        if (_hasHead && surface is not null && surface.Origin.HasValue)
        {
            float distance = Vector3.Distance(origin, _lastHead);
            if (distance > Mathf.Clamp(_settings.WorldRange, 1, 3000))
            {
                return;
            }
            float level = Mathf.Clamp01(state.RawLevel * EstimateRolloff(source!, distance));
            float threshold = Mathf.Clamp(_settings.SoundThreshold, .0001f, 1);
            if (level < threshold)
            {
                return;
            }
            strength = Mathf.Lerp(.3f, 1, Mathf.Clamp01(level / (threshold * 5)));
        }
        emit(new EchoEvent(origin, strength, EchoKind.World,
            echo.Time, -1, source, npcEmission, surface));
    }

    /// <summary>
    /// Drops the pending playback data only; onset state and fire timing are kept.
    /// </summary>
    private static void ClearPlayback(SourceState state)
    {
        state.HasPlayback = false;
        state.PlaybackSurface = null;
        state.PlaybackClip = null;
        state.PlaybackResolutionAttempted = false;
    }

    /// <summary>
    /// Rebuilds the tracked list from every AudioSource in the scene, reusing existing states by id
    /// so onset state survives, keeping it sorted nearest-first and capped at 512.
    /// </summary>
    private void Discover(float now, Vector3 head)
    {
        _nextSources.Clear();
        try
        {
            Il2CppArrayBase<AudioSource> found =
                UnityEngine.Object.FindObjectsOfType<AudioSource>();
            // The range is padded by 5 before squaring; a range of 100 accepts squared distances
            // up to 11025.
            float range = Mathf.Clamp(_settings.WorldRange, 1, 3000) + 5;
            float maximumDistance = range * range;
            for (int index = 0; index < found.Length; index++)
            {
                AudioSource? source = found[index];
                try
                {
                    if (!Eligible(source))
                    {
                        continue;
                    }

                    int id = source!.GetInstanceID();
                    if (!_byId.TryGetValue(id, out SourceState? state) ||
                        state.Source != source)
                    {
                        state = new SourceState(source);
                    }
                    Vector3 origin = state.HasPlayback
                        ? state.PlaybackOrigin
                        : source.transform.position;
                    float distanceSquared = (origin - head).sqrMagnitude;
                    bool deferred = state.HasPlayback && state.PlaybackSurface is null &&
                        !state.PlaybackResolutionAttempted && _resolveSurface is not null;
                    if (!float.IsFinite(distanceSquared) ||
                        (distanceSquared > maximumDistance && !deferred))
                    {
                        continue;
                    }
                    state.DistanceSquared = distanceSquared;
                    int insert = FindInsertion(distanceSquared);
                    // An index of 512 means a full list with everything nearer, so the candidate
                    // is skipped; otherwise the farthest is dropped to make room.
                    if (insert < MaximumSources)
                    {
                        if (_nextSources.Count == MaximumSources)
                        {
                            _nextSources.RemoveAt(MaximumSources - 1);
                        }
                        _nextSources.Insert(insert, state);
                    }
                }
                catch (Exception exception)
                {
                    WarnOnce(now, "A pooled audio source was skipped: " + exception.GetType().Name);
                }
            }

            // Live queued starts not in the new list are merged in under the same range rules, so
            // a refresh does not drop a pending start.
            foreach (SourceState state in _startedSources)
            {
                if (state.Source == null || now > state.RetryUntil ||
                    _nextSources.Contains(state))
                {
                    continue;
                }

                Vector3 origin = state.HasPlayback
                    ? state.PlaybackOrigin
                    : state.Source.transform.position;
                state.DistanceSquared = (origin - head).sqrMagnitude;
                bool deferred = state.HasPlayback && state.PlaybackSurface is null &&
                    !state.PlaybackResolutionAttempted && _resolveSurface is not null;
                if (!float.IsFinite(state.DistanceSquared) ||
                    (state.DistanceSquared > maximumDistance && !deferred))
                {
                    continue;
                }
                int insert = FindInsertion(state.DistanceSquared);
                if (insert < MaximumSources)
                {
                    if (_nextSources.Count == MaximumSources)
                    {
                        _nextSources.RemoveAt(MaximumSources - 1);
                    }
                    _nextSources.Insert(insert, state);
                }
            }
        }
        catch (Exception exception)
        {
            // On failure the previous list and id map are left as they were, since the swap only
            // happens after this block.
            WarnOnce(now, "Could not refresh world audio sources: " + exception.GetType().Name);
            return;
        }

        _sources.Clear();
        _sources.AddRange(_nextSources);
        _byId.Clear();
        foreach (SourceState state in _sources)
        {
            if (state.Source != null)
            {
                _byId[state.Source.GetInstanceID()] = state;
            }
        }
        if (_cursor >= _sources.Count)
        {
            _cursor = 0;
        }
    }

    /// <summary>
    /// Upper-bound binary search: returns the index after every entry with an equal or smaller
    /// distance, so ties keep arrival order; for [1, 4, 4, 9] and 4 it returns 3.
    /// </summary>
    private int FindInsertion(float distanceSquared)
    {
        int low = 0;
        int high = _nextSources.Count;
        while (low < high)
        {
            int middle = (low + high) / 2;
            if (_nextSources[middle].DistanceSquared <= distanceSquared)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }
        return low;
    }

    /// <summary>
    /// Accepts only active, unmuted sources with positive volume and spatial blend of at least 0.5,
    /// excluding looping audio unless enabled.
    /// </summary>
    private bool Eligible(AudioSource? source)
    {
        if (source == null || !source.isActiveAndEnabled || source.mute || source.volume <= 0 ||
            source.spatialBlend < .5f || (source.loop && !_settings.IncludeLoopingAudio))
        {
            return false;
        }

        Transform? current = source.transform;
        // The object and up to three ancestors are checked, and any whose name starts with either
        // prefix is excluded.
        for (int depth = 0; depth < 4 && current != null; depth++, current = current.parent)
        {
            string name = current.name;
            if (name.StartsWith("Voice Source ", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("Echolocation", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Approximates distance attenuation: 1 within minDistance, linear down to 0 at maxDistance for
    /// Linear mode, otherwise minDistance/distance with distance capped at maxDistance; minimums of
    /// 0.01 avoid division by zero.
    /// </summary>
    private static float EstimateRolloff(AudioSource source, float distance)
    {
        float minimum = Mathf.Max(source.minDistance, .01f);
        float maximum = Mathf.Max(source.maxDistance, minimum + .01f);
        if (distance <= minimum)
        {
            return 1;
        }
        if (source.rolloffMode == AudioRolloffMode.Linear)
        {
            return Mathf.Clamp01(1 - (distance - minimum) / (maximum - minimum));
        }
        // For example min 1, max 500 at distance 10 gives 0.1; with Linear mode, min 1, max 11 and
        // distance 6, the line above gives 0.5.
        return Mathf.Clamp01(minimum / Mathf.Min(distance, maximum));
    }

    /// <summary>
    /// Passes on at most one warning per 10 s and drops the rest.
    /// </summary>
    private void WarnOnce(float now, string message)
    {
        if (now >= _nextWarning)
        {
            _nextWarning = now + 10;
            _warning(message);
        }
    }

    /// <summary>
    /// Clears all tracking and sets the timers to zero, so the next enabled Tick samples and
    /// discovers immediately; the warning timer is kept.
    /// </summary>
    public void Reset()
    {
        _npcSources.Reset();
        _sources.Clear();
        _nextSources.Clear();
        _byId.Clear();
        _startedSources.Clear();
        _cursor = 0;
        _startedCursor = 0;
        _nextDiscovery = 0;
        _nextSample = 0;
        PeakLevel = 0;
        _hasHead = false;
        Status = "Waiting for nearby sounds";
    }

    /// <summary>
    /// After disposal both RegisterPlayingSource and Tick return immediately.
    /// </summary>
    public void Dispose()
    {
        Reset();
        _disposed = true;
    }

    /// <summary>
    /// Per-source onset detection state plus data for a pending playback registration.
    /// </summary>
    private sealed class SourceState(AudioSource source)
    {
        public readonly AudioSource Source = source;
        /// <summary>
        /// False after Silence, so the next audible read counts as a fresh start.
        /// </summary>
        public bool WasPlaying;
        public bool Armed = true;
        public float LastLevel;
        /// <summary>
        /// Level before rolloff, which EmitCaptured reuses to recompute loudness at a resolved
        /// origin.
        /// </summary>
        public float RawLevel;
        public float Envelope;
        public float LastSample;
        /// <summary>
        /// Starts at negative infinity so the first loud read always clears the cooldown.
        /// </summary>
        public float LastFire = float.NegativeInfinity;
        public float LastVisit = float.NegativeInfinity;
        public float LastNotification = float.NegativeInfinity;
        /// <summary>
        /// Last measured squared distance, used for sorting in Discover and for eviction when full.
        /// </summary>
        public float DistanceSquared;
        public float RetryUntil;
        public float NextRetry;
        public bool HasPlayback;
        public Vector3 PlaybackOrigin;
        public float PlaybackTime;
        public AudioClip? PlaybackClip;
        public SoundEmitterSurface? PlaybackSurface;
        public bool PlaybackResolutionAttempted;

        /// <summary>
        /// Resets onset detection but not LastFire, so a fresh start bypasses arming yet still
        /// respects the cooldown.
        /// </summary>
        public void Silence()
        {
            WasPlaying = false;
            Armed = true;
            LastLevel = 0;
            Envelope = 0;
        }
    }
}
