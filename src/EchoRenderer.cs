/*
 * Turns sound events into short-lived glowing dots on nearby surfaces and draws them all as one
 * dynamic mesh each frame. The Enqueue methods check an event and store it as a Pulse in a
 * four-slot queue. Tick then spends a per-frame ray budget and a time deadline on those pulses;
 * CastReturn picks each ray, FindReturn resolves the hit, and AddReturn writes or merges a dot in
 * _dots, with _surfaceCells mapping a surface cell to its dot. In Radar mode RadarScanner casts
 * its own rays and sends hits back through AddRadarReturn. Draw runs only once EnsureAssets has
 * built a material and mesh, and collider classification is cached in _colliderFlags until Tick
 * clears it the next frame.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Echolocation;

internal sealed class EchoRenderer : IDisposable
{
    /// <summary>
    /// EnsureAssets tries these in order and keeps the first one that is found and supported; of
    /// these, only "Hidden/Internal-Colored" produces untextured fan dots.
    /// </summary>
    private static readonly string[] ShaderNames =
    {
        "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Hidden/Internal-Colored"
    };
    /// <summary>
    /// Draw reads this only in EchoLocation mode with ImpactGlow enabled, and then uses it to tint
    /// dots; it may be null.
    /// </summary>
    internal ImpactSurfaceGlow ImpactDots { get; set; }
    private readonly RadarScanner _radar;
    /// <summary>
    /// Set in Tick just before _radar.Tick, because the callbacks handed to RadarScanner in the
    /// constructor read the rig root from here rather than taking it as a parameter.
    /// </summary>
    private Transform _radarRoot;
    /// <summary>
    /// Size of the pulse queue; once it is full, Enqueue either rejects the new event or replaces
    /// an older pulse.
    /// </summary>
    private const int QueueLimit = 4;
    private const int HardDotLimit = 65536;
    /// <summary>
    /// Age in seconds after which PrunePulses drops an ordinary pulse; lidar pulses last 12 s and
    /// monster pulses 6 s.
    /// </summary>
    private const float QueueLifetime = 1.25f;
    /// <summary>
    /// AddReturn uses the larger of this and range divided by MaximumWaveTravelTime, so a far
    /// return is never delayed more than 1.25 s; for example range 90 gives speed 72, and a hit at
    /// 36 m appears 0.5 s after the pulse.
    /// </summary>
    private const float WaveSpeed = 45f;
    private const float MaximumWaveTravelTime = 1.25f;
    /// <summary>
    /// Golden angle in radians; stepping each lattice rank by it spreads consecutive directions
    /// evenly around the sphere.
    /// </summary>
    private const float GoldenAngle = 2.39996310f;
    /// <summary>
    /// After this many failed attempts, EnsureAssets retries every 10 s instead of every 3 s, and
    /// it logs warnings only on the first attempt and on this one.
    /// </summary>
    private const int ShaderAttempts = 6;
    private const int AutomaticRaysPerPulse = 512;
    /// <summary>
    /// Upper bound on the rays a single pulse aims directly at emitter surfaces.
    /// </summary>
    private const int EmitterSurfaceRayLimit = 128;
    private const float AutomaticDotSpacing = 0.09f;
    /// <summary>
    /// GetColliderFlags stops adding entries once the cache holds this many; colliders beyond that
    /// are classified again on every call.
    /// </summary>
    private const int ColliderCacheLimit = 512;
    /// <summary>
    /// Tick switches the material between this queue and the blackout queue, depending on whether
    /// the blackout view is active.
    /// </summary>
    private const int DefaultDotRenderQueue = 3001;
    private const int BlackoutDotRenderQueue = BlackoutView.EchoQueue;

    private readonly Settings _settings;
    private readonly Action<string> _warning;
    private readonly BlackoutView _blackout;
    private readonly PlayerEchoes _players;
    private readonly ScanCoverage _coverage;
    private readonly LidarScanFrame _lidarFrame = new();
    /// <summary>
    /// Only the first _pulseCount entries are live; RemovePulse moves the last entry into the freed
    /// slot, so queue order is not kept.
    /// </summary>
    private readonly Pulse[] _pulses = new Pulse[QueueLimit];
    /// <summary>
    /// Shared buffer for RaycastNonAlloc; FindReturn treats a result that fills all 32 slots as no
    /// return.
    /// </summary>
    private readonly Il2CppStructArray<RaycastHit> _hits = new(32);
    /// <summary>
    /// Maps a quantised surface cell to the index in _dots that shows it; AddReturn, ExpireDots,
    /// RemoveCell and EnsureCapacity keep it in step as dots are added, moved or overwritten.
    /// </summary>
    private readonly Dictionary<SurfaceCell, int> _surfaceCells = new();
    /// <summary>
    /// Per-frame classification cache keyed by collider instance ID; Tick clears it before each ray
    /// pass.
    /// </summary>
    private readonly Dictionary<int, ColliderFlags> _colliderFlags = new(ColliderCacheLimit);
    /// <summary>
    /// Ring of the last eight automatic, non-ambient sounds; HasRecentNearbySound checks it to
    /// suppress repeats.
    /// </summary>
    private readonly RecentSound[] _recentSounds = new RecentSound[8];
    private int _recentSoundCursor;
    /// <summary>
    /// Live dots occupy indices below _dotCount; the array length is the current dot cap set by
    /// EnsureCapacity.
    /// </summary>
    private Dot[] _dots = Array.Empty<Dot>();
    private int _dotCount;
    private int _pulseCount;
    private int _pulseCursor;
    /// <summary>
    /// Next slot to overwrite once _dots is full; it wraps back to 0.
    /// </summary>
    private int _overwriteCursor;
    /// <summary>
    /// Incremented once per pulse; its value modulo 65536 times the golden angle gives each pulse a
    /// different lattice rotation.
    /// </summary>
    private uint _sequence;
    private Mesh _mesh;
    /// <summary>
    /// The upload buffers are sized for _uploadCapacity dots. EnsureCapacity fills UVs and indices
    /// once; Draw rewrites vertices and colors every frame.
    /// </summary>
    private Il2CppStructArray<Vector3> _vertices;
    private Il2CppStructArray<Color> _colors;
    private Il2CppStructArray<Vector2> _uvs;
    private Il2CppStructArray<int> _indices;
    private int _uploadCapacity;
    private readonly DynamicMeshUpload _upload = new();
    private Material _material;
    private Texture2D _dotTexture;
    /// <summary>
    /// True when the shader has _MainTex and is not Internal-Colored; it chooses textured quads
    /// over 12-segment triangle fans.
    /// </summary>
    private bool _texturedDots;
    private DotShape _textureShape;
    private const int CircleSegments = 12;
    /// <summary>
    /// For example, 100 untextured dots use 1300 vertices and 3600 indices, while 100 textured dots
    /// use 400 vertices and 600 indices.
    /// </summary>
    private int VerticesPerDot => _texturedDots ? 4 : CircleSegments + 1;
    private int IndicesPerDot => _texturedDots ? 6 : CircleSegments * 3;
    /// <summary>
    /// Twelve boundary points for each of the three shapes; Draw indexes this by
    /// (int)_settings.Shape.
    /// </summary>
    private static readonly Vector2[][] ShapeBoundaries = MakeShapeBoundaries();
    /// <summary>
    /// Running maxima in milliseconds for PerformanceStatus; only Reset sets them back to zero.
    /// </summary>
    private double _peakRaysMs;
    private double _peakDotsMs;
    private double _peakPlayersMs;
    internal string PerformanceStatus => $"Scene CPU peaks: rays={_peakRaysMs:F2}ms, dot upload={_peakDotsMs:F2}ms, player pass={_peakPlayersMs:F2}ms; effective ray cap={PulseWorkBudget.RayLimit(_settings.PerformanceLevel, _settings.RaysPerFrame, UnityEngine.Time.unscaledDeltaTime)}, dot cap={PulseWorkBudget.DotLimit(_settings.PerformanceLevel, _settings.MaxDots)}; textured dots={_texturedDots}";
    private int _shaderAttempts;
    /// <summary>
    /// EnsureAssets makes no new build attempt before this time.
    /// </summary>
    private float _nextShaderAttempt;
    /// <summary>
    /// Tick queues the next ambient surroundings pulse only once now reaches this time.
    /// </summary>
    private float _nextSurroundings;
    private bool _disposed;

    /// <summary>
    /// Tick does nothing past pulse pruning until this is true.
    /// </summary>
    internal bool Ready => !_disposed && _mesh != null && _material != null;
    internal int DotCount => _dotCount;
    internal string VisionStatus => _blackout.Status;
    internal string PlayerStatus => _players.Status;
    internal IReadOnlyList<PlayerTarget> ImpactTargets => _players.Targets;

    /// <summary>
    /// Fills each shape's table by casting the loop index to DotShape, so entries 0 to 2 follow
    /// that enum's numeric values.
    /// </summary>
    private static Vector2[][] MakeShapeBoundaries()
    {
        Vector2[][] value = new Vector2[3][];
        for (int s = 0; s < 3; s++)
        {
            value[s] = new Vector2[CircleSegments];
            for (int i = 0; i < CircleSegments; i++)
            {
                (float x, float y) = DotShapes.Boundary(i, (DotShape)s);
                value[s][i] = new Vector2(x, y);
            }
        }

        return value;
    }

    /// <summary>
    /// The radar gets a local-collider test, AddRadarReturn as its hit sink, and a contact filter
    /// that accepts non-local, non-player colliders flagged as NPCs or objects when the matching
    /// setting is on. The lambdas read _radarRoot when they are called, not when they are built.
    /// </summary>
    internal EchoRenderer(Settings settings, Action<string> warning, ScanCoverage coverage)
    {
        _settings = settings;
        _coverage = coverage;
        _warning = warning;
        _blackout = new BlackoutView(warning);
        _players = new PlayerEchoes(settings, warning, coverage);
        _radar = new RadarScanner(
            settings,
            collider => GetColliderFlags(collider, _radarRoot).Local,
            AddRadarReturn, null,
            collider =>
            {
                ColliderFlags flags = GetColliderFlags(collider, _radarRoot);
                return !flags.Local && !flags.Player
                    && ((flags.Npc && _settings.RadarNpcs)
                        || (flags.Object && _settings.RadarObjects));
            });
    }

    /// <summary>
    /// Any exception from player sound tracking becomes a warning and is not rethrown.
    /// </summary>
    internal void ObserveSound(EchoEvent echo, Transform localRoot)
    {
        if (_disposed) return;
        try { _players.ObserveSound(echo, localRoot); }
        catch (Exception ex) { _warning("Player sound ownership: " + ex.Message); }
    }

    /// <summary>
    /// An ordinary event counts as neither clap nor lidar, so it is accepted only in EchoLocation
    /// mode.
    /// </summary>
    internal bool Enqueue(EchoEvent echo)
    {
        return Enqueue(echo, false);
    }

    /// <summary>
    /// A clap is a full-strength manual event; Enqueue rejects it while another clap is still
    /// queued.
    /// </summary>
    internal bool EnqueueClap(Vector3 origin, float now)
    {
        return Enqueue(
            new EchoEvent(origin, 1f, EchoKind.Manual, now), true);
    }

    /// <summary>
    /// Resets only radar and player tracking; queued pulses and existing dots are kept.
    /// </summary>
    internal void RestartRadar()
    {
        _radar.Reset();
        _players.Reset();
    }

    /// <summary>
    /// Captures the facing before enqueueing so the new pulse copies _lidarFrame.X/Z as its fixed
    /// heading. The lidar flag lets it pass Enqueue's EchoLocation-only check.
    /// </summary>
    internal bool EnqueueLidar(Vector3 origin, Vector3 facing, float now, Vector3 fallback)
    {
        if (_settings.Mode != ScanMode.LiDAR) return false;
        _lidarFrame.Capture(facing.x, facing.z, fallback.x, fallback.z);
        return Enqueue(
            new EchoEvent(origin, 1f, EchoKind.Manual, now),
            false, true);
    }

    /// <summary>
    /// Sets both lidar and sonar, so the pulse sweeps with SonarDirection and its origin follows
    /// the listener. This method does not check the mode; Tick calls it only in Sonar mode.
    /// </summary>
    internal bool EnqueueSonar(Vector3 origin, float now)
    {
        return Enqueue(
            new EchoEvent(origin, 1f, EchoKind.Manual, now),
            false, true, default, true);
    }

    /// <summary>
    /// Returns false when the event is rejected: wrong mode, disposed, non-finite or non-positive
    /// input, a duplicate monster or clap, a recent nearby automatic sound, or a full queue with
    /// nothing replaceable. Otherwise it appends one Pulse.
    /// </summary>
    private bool Enqueue(EchoEvent echo, bool clap, bool lidar = false,
        Quaternion rotation = default, bool sonar = false)
    {
        // Sonar pulses also carry the lidar flag, so both pass here in any mode.
        if (_settings.Mode != ScanMode.EchoLocation && !lidar) return false;
        if (_disposed || !Finite(echo.Origin)
            || !float.IsFinite(echo.Time)
            || !float.IsFinite(echo.Strength) || echo.Strength <= 0f) return false;
        // Pruning first keeps expired pulses from counting toward the queue limit or the monster
        // check.
        PrunePulses(echo.Time);
        // Only one monster pulse may be queued at a time.
        if (echo.Kind == EchoKind.Monster)
            for (int i = 0; i < _pulseCount; ++i)
                if (_pulses[i].Kind == EchoKind.Monster) return false;
        bool ambient = echo.Kind == EchoKind.Ambient;
        // Ambient events are always automatic. With OptimizeAutomaticEchoes on, any other non-clap
        // event that is not Monster or Manual is automatic too.
        bool automatic = ambient || (_settings.OptimizeAutomaticEchoes && !clap && echo.Kind is not (EchoKind.Monster or EchoKind.Manual));
        SoundEmitterSurface emitter = echo.Kind == EchoKind.World
            ? echo.SurfaceEmission : null;
        // An emitter with no surfaces is treated as no emitter.
        if (emitter is { Count: 0 }) emitter = null;
        // The first collider stands for the sound's owner in the recent-sound check.
        Collider emitterOwner = emitter is { Count: > 0 }
            ? emitter.GetCollider(0) : null;
        // Ambient pulses skip this check and are never recorded in _recentSounds.
        if (automatic && !ambient
            && HasRecentNearbySound(echo.Origin, echo.Time, emitterOwner))
            return false;
        if (clap && ClapPulseIndex() >= 0) return false;
        if (_pulseCount >= QueueLimit)
        {
            // A clap replaces the oldest pulse; a surface source replaces only the
            // oldest pulse that is neither a clap, a monster nor a surface source.
            bool surfaceSource = emitter is { Count: > 0 };
            // Only claps and surface sources may displace a queued pulse; other events are dropped
            // when the queue is full.
            if (!clap && !surfaceSource) return false;
            int replaceable = -1;
            for (int i = 0; i < _pulseCount; ++i)
                if ((clap || (!_pulses[i].Clap
                        && _pulses[i].Kind != EchoKind.Monster
                        && _pulses[i].SurfaceEmission is null))
                    && (replaceable < 0 || _pulses[i].Time < _pulses[replaceable].Time))
                    replaceable = i;
            // Every queued pulse is protected, so the surface source is dropped.
            if (replaceable < 0)
                return false;
            RemovePulse(replaceable);
        }

        // Worked example: RayCount 1000 and strength 0.5 give Lerp 0.775, so 775 rays; a clap
        // would request 2000.
        float relativeClarity = Mathf.Clamp01(echo.Strength);
        int rayCount = Mathf.Clamp(_settings.RayCount, 32, 16384);
        int desiredRays = clap
            ? Math.Clamp(rayCount * 2, 256, 16384)
            : Mathf.Max(16, Mathf.RoundToInt(rayCount * Mathf.Lerp(0.55f, 1f, relativeClarity)));
        if (automatic) desiredRays = Math.Min(desiredRays, _settings.AutomaticRayLimit);
        // ShuffleBits becomes the smallest b with 2^b at least desiredRays; for 775 rays that is
        // 10, a range of 1024.
        int shuffleBits = 0;
        if (desiredRays > 0)
            while (1 << shuffleBits < desiredRays) ++shuffleBits;
        // Emitter rays are a quarter of the total, capped at 128. Non-lidar range scales from 40
        // to 100 percent of Range with clarity. The default heading (0, 1) points along +Z, and
        // Tick overwrites it on the first ray of a non-lidar pulse.
        _pulses[_pulseCount++] = new Pulse
        {
            Origin = echo.Origin,
            Strength = relativeClarity,
            Time = echo.Time,
            Kind = echo.Kind,
            SurfaceEmission = emitter,
            SurfaceRays = emitter is { Count: > 0 }
                ? Math.Min(desiredRays / 4, EmitterSurfaceRayLimit) : 0,
            Range = sonar ? _settings.SonarRange : lidar ? _settings.LidarRange
                : _settings.Range * Mathf.Lerp(0.4f, 1f, relativeClarity),
            Total = desiredRays,
            Phase = (++_sequence % 65536) * GoldenAngle,
            Clap = clap,
            Lidar = lidar,
            Sonar = sonar,
            SweepDuration = sonar ? _settings.SonarSweepDuration : _settings.LidarSweepDuration,
            Rotation = rotation,
            HeadingX = lidar && !sonar ? _lidarFrame.X : 0f,
            HeadingZ = lidar && !sonar ? _lidarFrame.Z : 1f,
            ListenerOrigin = echo.Origin,
            Automatic = automatic,
            Deduplicate = ambient || _settings.OptimizeAutomaticEchoes,
            ShuffleBits = shuffleBits
        };
        // Records the automatic sound so later nearby repeats from the same owner within
        // PulseInterval are suppressed.
        if (automatic && !ambient)
            _recentSounds[_recentSoundCursor++ % _recentSounds.Length] =
                new RecentSound
                {
                    Origin = echo.Origin,
                    Time = echo.Time,
                    Owner = emitterOwner,
                    Valid = true
                };
        // Keeps the cursor inside the eight-slot ring.
        if (_recentSoundCursor >= _recentSounds.Length) _recentSoundCursor = 0;
        return true;
    }

    /// <summary>
    /// Per frame, in order: blackout, player targets, assets, pulse pruning, dot capacity, expiry,
    /// then either the radar pass or the pulse ray pass, followed by Draw and the player pass. Each
    /// of the three passes is timed into its peak.
    /// </summary>
    internal void Tick(float now, Transform head, Transform rigRoot)
    {
        if (_disposed || head == null || !float.IsFinite(now)) return;
        try { _blackout.Tick(now, _settings.Blackout); }
        catch (Exception ex) { _warning("Blackout view: " + ex.Message); }
        // Player targets are prepared before any ray is cast, so scan hits on players can be
        // matched to them.
        _players.PrepareTargets(now, rigRoot);
        EnsureAssets(now);
        PrunePulses(now);
        if (!Ready) return;
        _material.renderQueue = _blackout.Active ? BlackoutDotRenderQueue
            : DefaultDotRenderQueue;
        // Called every frame so changes to the performance level or MaxDots resize the dot store
        // right away.
        EnsureCapacity(PulseWorkBudget.DotLimit(_settings.PerformanceLevel, _settings.MaxDots));
        ExpireDots(now);
        // Flags are computed afresh each frame, and clearing the cache also lets the 512-entry
        // limit fill again.
        _colliderFlags.Clear();
        // Radar mode bypasses the pulse queue entirely and gives the scanner to the player pass.
        if (_settings.Mode == ScanMode.Radar)
        {
            _radarRoot = rigRoot;
            long rayStart = System.Diagnostics.Stopwatch.GetTimestamp();
            _radar.Tick(now, head, rigRoot);
            _peakRaysMs = Math.Max(_peakRaysMs, ElapsedMs(rayStart));
            long dotStart = System.Diagnostics.Stopwatch.GetTimestamp();
            Draw(now, head);
            _peakDotsMs = Math.Max(_peakDotsMs, ElapsedMs(dotStart));
            long playerStart = System.Diagnostics.Stopwatch.GetTimestamp();
            _players.Tick(now, head, rigRoot, _radar);
            _peakPlayersMs = Math.Max(_peakPlayersMs, ElapsedMs(playerStart));
            return;
        }
        Vector3 listener = head.position;
        // Sonar keeps a sweep running by queuing a new pulse whenever the queue empties.
        if (_settings.Mode == ScanMode.Sonar && _pulseCount == 0)
            EnqueueSonar(listener, now);
        // The next interval is scheduled only if Enqueue accepted the ambient pulse; a rejected
        // one is tried again next frame.
        if (_settings.Mode == ScanMode.EchoLocation
            && _settings.ContinuousSurroundings && _pulseCount == 0
            && now >= _nextSurroundings
            && Enqueue(new EchoEvent(listener, 1f, EchoKind.Ambient, now)))
            _nextSurroundings = now + _settings.SurroundingsInterval;

        // Each loop iteration casts one ray. The loop stops when the ray budget, the wall-clock
        // deadline or the serviceable pulses run out.
        int rayBudget = PulseWorkBudget.RayLimit(
            _settings.PerformanceLevel, _settings.RaysPerFrame,
            UnityEngine.Time.unscaledDeltaTime);
        long pulseRayStart = System.Diagnostics.Stopwatch.GetTimestamp();
        long deadline = pulseRayStart + (long)(System.Diagnostics.Stopwatch.Frequency
            * PulseWorkBudget.Milliseconds(_settings.PerformanceLevel) / 1000d);
        // Automatic pulses draw on a smaller budget; once it reaches zero, NextPulseIndex picks
        // only clap or non-automatic pulses.
        int automaticBudget = Math.Min(rayBudget, _settings.AutomaticFrameBudget);
        while (rayBudget-- > 0 && _pulseCount > 0)
        {
            if (System.Diagnostics.Stopwatch.GetTimestamp() >= deadline) break;
            int pulseIndex = NextPulseIndex(
                automaticBudget > 0, now);
            if (pulseIndex < 0) break;
            // Saving the index makes the next NextPulseIndex search continue round-robin from this
            // pulse.
            _pulseCursor = pulseIndex;
            ref Pulse active = ref _pulses[_pulseCursor];
            if (active.Sonar) active.Origin = listener;
            if (active.Automatic) --automaticBudget;
            // On the first ray of a non-lidar pulse, the head pose is frozen into the pulse for
            // all its later rays; footstep pulses also move their origin to the listener.
            if (active is { Next: 0, Lidar: false })
            {
                active.Rotation = head.rotation;
                active.ListenerOrigin = head.position;
                if (active.Kind == EchoKind.Footstep) active.Origin = active.ListenerOrigin;
                Vector3 forward = head.forward;
                // The facing is flattened onto the XZ plane; when looking almost straight up or
                // down it falls back to +Z.
                float flat = MathF.Sqrt(forward.x * forward.x + forward.z * forward.z);
                active.HeadingX = flat > 0.001f ? forward.x / flat : 0f;
                active.HeadingZ = flat > 0.001f ? forward.z / flat : 1f;
            }
            CastReturn(ref active, now, rigRoot);
            // RemovePulse moves the last pulse into this slot, so the cursor stays put and the
            // moved pulse is considered next.
            if (active.Next >= active.Total) RemovePulse(_pulseCursor);
            else ++_pulseCursor;
        }

        _peakRaysMs = Math.Max(_peakRaysMs, ElapsedMs(pulseRayStart));
        long pulseDotStart = System.Diagnostics.Stopwatch.GetTimestamp();
        Draw(now, head);
        _peakDotsMs = Math.Max(_peakDotsMs, ElapsedMs(pulseDotStart));
        long pulsePlayerStart = System.Diagnostics.Stopwatch.GetTimestamp();
        // Player-pass exceptions become warnings here; the radar branch above does not catch them.
        try { _players.Tick(now, head, rigRoot, null); }
        catch (Exception ex) { _warning("Player visibility: " + ex.Message); }
        _peakPlayersMs = Math.Max(_peakPlayersMs, ElapsedMs(pulsePlayerStart));
    }

    /// <summary>
    /// Converts Stopwatch ticks since start into milliseconds.
    /// </summary>
    private static double ElapsedMs(long start)
    {
        return (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0
            / System.Diagnostics.Stopwatch.Frequency;
    }

    /// <summary>
    /// Clears all scan state but keeps the mesh, material and buffers. Zeroing the attempt counters
    /// makes a renderer that is not ready retry at once.
    /// </summary>
    internal void Reset()
    {
        _peakRaysMs = _peakDotsMs = _peakPlayersMs = 0;
        _nextSurroundings = 0f;
        _coverage.Reset();
        _radar.Reset();
        _lidarFrame.Reset();
        _blackout.Reset();
        _players.Reset();
        _dotCount = 0;
        _pulseCount = 0;
        _pulseCursor = 0;
        _overwriteCursor = 0;
        _surfaceCells.Clear();
        _colliderFlags.Clear();
        Array.Clear(_recentSounds, 0, _recentSounds.Length);
        _recentSoundCursor = 0;
        _shaderAttempts = 0;
        _nextShaderAttempt = 0f;
        if (_mesh != null) _mesh.Clear();
        _upload.Invalidate();
    }

    /// <summary>
    /// Safe to call twice. Afterwards Enqueue and Tick return early, since _disposed is set and
    /// assets are gone.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _blackout.Dispose();
        _players.Dispose();
        _radar.Dispose();
        _pulseCount = 0;
        _dotCount = 0;
        _surfaceCells.Clear();
        _colliderFlags.Clear();
        DestroyAssets();
        _dots = Array.Empty<Dot>();
        _vertices = null;
        _colors = null;
        _uvs = null;
        _indices = null;
        _uploadCapacity = 0;
    }

    /// <summary>
    /// Casts exactly one ray per call, numbered by Next before it is incremented. Lidar and sonar
    /// pulses use their sweep pattern. Other pulses interleave: every sample with remainder 1 mod 4
    /// is a floor ray; samples with remainder 0 become emitter rays while sample/4 is below
    /// SurfaceRays. The rest take the next lattice direction.
    /// </summary>
    private void CastReturn(ref Pulse pulse, float now, Transform rigRoot)
    {
        int sample = pulse.Next++;

        if (pulse.Lidar)
        {
            (float dx, float dy, float dz) = pulse.Sonar
                ? ScanStyle.SonarDirection(sample, pulse.Total)
                : ScanStyle.LevelLidarDirection(
                    sample, pulse.Total, pulse.HeadingX, pulse.HeadingZ);
            Vector3 direction = new(dx, dy, dz);
            // Only this call passes now as scanTime, so only lidar and sonar rays report player
            // hits to _players.
            if (FindReturn(pulse.Origin, direction, pulse.Range, rigRoot, null,
                    out RaycastHit lidarHit, now))
                AddReturn(ref pulse, lidarHit, lidarHit.distance, now);
            return;
        }

        if (sample % 4 == 1)
        {
            (float dx, float dy, float dz) = ScanStyle.FloorDirection(sample / 4);
            Vector3 local = new(dx * pulse.HeadingZ + dz * pulse.HeadingX,
                dy, dz * pulse.HeadingZ - dx * pulse.HeadingX);
            if (FindReturn(pulse.ListenerOrigin, local, pulse.Range, rigRoot,
                    null, out RaycastHit floorHit))
                AddReturn(ref pulse, floorHit, floorHit.distance, now);
            return;
        }
        // When TryEmitterRay finds no usable target, the sample falls through to a lattice
        // direction. With SurfaceRays 3, samples 0, 4 and 8 aim at emitters, and 12 uses the
        // lattice.
        if (sample % 4 == 0 && sample / 4 < pulse.SurfaceRays
            && TryEmitterRay(pulse, sample / 4, rigRoot,
                out Vector3 emitterDirection, out float emitterRange))
        {
            // Cast from the listener and keep only returns on the emitter's own colliders.
            if (FindReturn(pulse.ListenerOrigin, emitterDirection, emitterRange,
                    rigRoot, null, out RaycastHit emitterHit))
            {
                if (pulse.SurfaceEmission.IsOwnCollider(emitterHit.collider))
                    AddReturn(ref pulse, emitterHit, emitterHit.distance, now);
            }
            return;
        }

        // Draws ranks in bit-reversed order, skipping values at or above Total, so successive rays
        // spread over the whole lattice. With 3 bits and Total 6, the order is 0, 4, 2, 1, 5, 3.
        int rank;
        do
        {
            rank = ReverseLowBits(pulse.ShuffleCursor++, pulse.ShuffleBits);
        } while (rank >= pulse.Total);
        // Rank midpoint as a fraction in (0, 1); it drives both the sphere height and the cone
        // tilt.
        float z = (rank + 0.5f) / pulse.Total;
        float angle = rank * GoldenAngle + pulse.Phase;
        Vector3 sampleDirection;
        // A clap covers the whole sphere in world space, ignoring head rotation.
        if (pulse.Clap)
        {
            float y = 1f - 2f * ((rank + 0.5f) / pulse.Total);
            float radius = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
            float clapAngle = rank * GoldenAngle + pulse.Phase;
            sampleDirection = new Vector3(radius * Mathf.Cos(clapAngle), y, radius * Mathf.Sin(clapAngle));
        }
        else if (sample % 3 == 0)
        {
            // One third of the ordinary queue samples a cone ahead of the
            // listener's head.
            float coneZ = Mathf.Lerp(1f, 0.25f, z);
            // coneZ runs from 1 down to 0.25, so cone rays stay within about 75.5 degrees of the
            // captured head forward.
            float horizontal = Mathf.Sqrt(Mathf.Max(0f, 1f - coneZ * coneZ));
            sampleDirection = pulse.Rotation * new Vector3(
                horizontal * Mathf.Cos(angle), horizontal * Mathf.Sin(angle), coneZ);
        }
        else
        {
            // Regular Fibonacci lattice over the complete sphere. Phase is stable per
            // wave, but differs between waves, avoiding a fixed visual wedge.
            float y = 1f - 2f * z;
            float radius = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
            sampleDirection = new Vector3(radius * Mathf.Cos(angle), y, radius * Mathf.Sin(angle));
        }

        // Lattice rays skip the emitter's own colliders, so those surfaces are lit only by the
        // dedicated emitter rays.
        if (FindReturn(pulse.Origin, sampleDirection, pulse.Range, rigRoot, pulse.SurfaceEmission,
                out RaycastHit selected))
            AddReturn(ref pulse, selected, selected.distance, now);
    }

    /// <summary>
    /// Aims one ray from the listener at the face of the chosen collider's bounding box that faces
    /// the listener. Returns false for a missing, local or player collider, degenerate bounds, a
    /// listener inside the box, or an origin farther than WorldRange from the listener.
    /// </summary>
    private bool TryEmitterRay(Pulse pulse, int sample, Transform rigRoot,
        out Vector3 direction, out float range)
    {
        direction = default;
        range = 0f;
        SoundEmitterSurface emitter = pulse.SurfaceEmission;
        int count = emitter.Count;
        // With more surfaces than rays, the rays are spread across them; otherwise
        // they cycle through the surfaces so later samples add distance spread
        // instead of repeatedly striking one face.
        int surfaceIndex = count > pulse.SurfaceRays
            ? sample * count / pulse.SurfaceRays
            : sample % count;
        Collider collider = emitter.GetCollider(surfaceIndex);
        if (collider == null)
            return false;
        ColliderFlags flags = GetColliderFlags(collider, rigRoot);
        if (flags.Local || flags.Player)
            return false;

        Bounds bounds = collider.bounds;
        Vector3 center = bounds.center;
        Vector3 extents = bounds.extents;
        if (!Finite(center) || !Finite(extents) || extents.sqrMagnitude < 0.000001f
            || bounds.Contains(pulse.ListenerOrigin)
            || !Finite(pulse.ListenerOrigin)
            || Vector3.Distance(pulse.ListenerOrigin, pulse.Origin)
                > _settings.WorldRange)
            return false;
        Vector3 offset = pulse.ListenerOrigin - center;
        // Ring 0 aims at the face centre; later rings scatter within 85 percent of the face using
        // the golden-ratio fraction. Ring 1 gives 0.85 times sqrt(0.618), about 0.67 of the
        // half-extent.
        int ring = sample / count;
        float spread = ring == 0
            ? 0f
            : 0.85f * Mathf.Sqrt(ring * 0.618034f % 1f);
        float diskAngle = ring * GoldenAngle + pulse.Phase;
        float radialX = spread * Mathf.Cos(diskAngle);
        float radialZ = spread * Mathf.Sin(diskAngle);
        // The dominant axis of the centre-to-listener offset selects the face; its sign picks the
        // side.
        float ox = Mathf.Abs(offset.x), oy = Mathf.Abs(offset.y), oz = Mathf.Abs(offset.z);
        Vector3 entry = ox > oy && ox > oz
            ? new Vector3(offset.x >= 0f ? extents.x : -extents.x, radialX * extents.y, radialZ * extents.z)
            : oy > oz
                ? new Vector3(radialX * extents.x, offset.y >= 0f ? extents.y : -extents.y, radialZ * extents.z)
                : new Vector3(radialX * extents.x, radialZ * extents.y, offset.z >= 0f ? extents.z : -extents.z);
        Vector3 target = center + entry - pulse.ListenerOrigin;
        float distance = target.magnitude;
        if (!float.IsFinite(distance) || distance < 0.001f)
            return false;
        direction = target / distance;
        // The range reaches through the box with a margin, but never more than WorldRange plus the
        // same margin.
        range = Math.Min(distance + extents.magnitude * 2f + 0.02f,
            _settings.WorldRange + extents.magnitude * 2f);
        return float.IsFinite(range) && range > 0f;
    }

    /// <summary>
    /// Picks the nearest hit that is not on the local rig and, for non-player colliders, not on
    /// ignoredOwner. If that nearest hit is a foreign player, it reports the hit when scanTime is
    /// finite and returns false, so players never get dots.
    /// </summary>
    private bool FindReturn(Vector3 origin, Vector3 direction, float range, Transform rigRoot, SoundEmitterSurface ignoredOwner,
        out RaycastHit selected, float scanTime = float.NaN)
    {
        selected = default;
        // Every layer but Ignore Raycast (layer 2) is hit. Trigger colliders are ignored.
        int hitCount = Physics.RaycastNonAlloc(origin, direction, _hits,
            range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        // Both no hits and a result that fills the whole buffer yield no return.
        if (hitCount == 0 || hitCount >= _hits.Length) return false;
        float nearest = float.PositiveInfinity;
        bool found = false;
        for (int i = 0; i < hitCount; ++i)
        {
            RaycastHit candidate = _hits[i];
            Collider collider = candidate.collider;
            // Any hit not closer than the current best is skipped before classification, which
            // saves flag lookups.
            if (collider == null || candidate.distance >= nearest)
                continue;
            ColliderFlags flags = GetColliderFlags(collider, rigRoot);
            if (flags.Local
                || (!flags.Player && ignoredOwner is not null
                    && ignoredOwner.IsOwnCollider(collider)))
                continue;
            nearest = candidate.distance;
            selected = candidate;
            found = true;
        }
        if (!found) return false;
        ColliderFlags selectedFlags = GetColliderFlags(
            selected.collider, rigRoot);
        if (selectedFlags.Player)
        {
            if (float.IsFinite(scanTime) && selectedFlags.Target is not null)
                _players.ObserveScanHit(selectedFlags.Target, scanTime);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Filters radar hits by target kind and settings. Players and NPCs are reported to _players,
    /// except on floor rays, and get no dot. Scenery and objects become dots through a temporary
    /// deduplicating lidar pulse.
    /// </summary>
    private void AddRadarReturn(RaycastHit hit, float now,
        bool fromFloor, bool contact)
    {
        ColliderFlags flags = GetColliderFlags(hit.collider, _radarRoot);
        RadarTargetKind kind = RadarPolicy.Classify(flags.Player, flags.Npc, flags.Object);
        if (!RadarPolicy.AcceptsContact(kind, contact, _settings.RadarPlayers,
            _settings.RadarObjects, _settings.RadarNpcs))
            return;
        if (flags.Player)
        {
            if (!fromFloor && flags.Target is not null)
                _players.ObserveScanHit(flags.Target, now);
            return;
        }
        if (kind == RadarTargetKind.Npc)
        {
            if (!fromFloor) _players.ObserveRadarNpcHit(hit.collider, now);
            return;
        }
        Pulse pulse = new() { Lidar = true, Range = _settings.RadarRange,
            Strength = 1f, Time = now, Deduplicate = true };
        AddReturn(ref pulse, hit, hit.distance, now, kind);
    }

    /// <summary>
    /// Computes when the dot appears and how long it lives. It then merges the dot into an existing
    /// dot in the same surface cell or writes a new slot, overwriting in a ring when full.
    /// </summary>
    private void AddReturn(ref Pulse pulse, RaycastHit selected, float nearest, float now,
        RadarTargetKind radarKind = RadarTargetKind.Scenery)
    {
        if (!Finite(selected.point) || !Finite(selected.normal)) return;
        float waveSpeed = Mathf.Max(WaveSpeed, Mathf.Max(pulse.Range, nearest) / MaximumWaveTravelTime);
        // The delay is distance over wave speed from pulse time, or from now for a clap. Lidar
        // dots appear at once, and no dot is born in the past.
        float birth = (pulse.Clap ? now : pulse.Time) + nearest / waveSpeed;
        if (pulse.Lidar) birth = now;
        birth = Math.Max(now, birth);
        // Lifetime is resolved in order: clamped base, the lidar mode's lifetime, a clap's 2.5 s
        // minimum, the automatic cap, the radar surface lifetime, then the ambient override.
        float life = Mathf.Clamp(_settings.DotLifetime, 0.15f, 8f);
        if (pulse.Lidar)
            life = _settings.Mode == ScanMode.Radar ? _settings.RadarLifetime
                : pulse.Sonar ? _settings.SonarLifetime : _settings.LidarLifetime;
        if (pulse.Clap) life = Mathf.Max(2.5f, life);
        if (pulse.Automatic) life = Math.Min(life, _settings.AutomaticLifetime);
        if (pulse.Lidar && _settings.Mode == ScanMode.Radar)
            life = _radar.SurfaceLifetime(radarKind == RadarTargetKind.Scenery);
        if (pulse.Kind == EchoKind.Ambient)
        {
            birth = now;
            // Ambient presentation is independent from the audible source pulse.
            life = _settings.SurroundingsLifetime;
        }
        // A return whose window has already closed adds nothing.
        if (now >= birth + life) return;

        const float coarseSpacing = 0.04f;
        SurfaceCell cell = default;
        if (pulse.Deduplicate)
        {
            if (!Finite(selected.point) || !Finite(selected.normal)) return;
            // Cell size is max(0.12, RadarSpacing/2) for radar, AutomaticSpacing for automatic
            // pulses and 0.04 otherwise. The detail flag keeps automatic and non-automatic dots in
            // separate cells.
            cell = new SurfaceCell(selected.collider.GetInstanceID(), selected.point,
                selected.normal,
                pulse.Lidar && _settings.Mode == ScanMode.Radar ? Math.Max(0.12f, _settings.RadarSpacing * 0.5f)
                    : pulse.Automatic ? _settings.AutomaticSpacing : coarseSpacing, !pulse.Automatic);
            if (_surfaceCells.TryGetValue(cell, out int existing))
            {
                ref Dot presented = ref _dots[existing];
                // A repeated radar hit on scenery only extends the dot and restarts its fade;
                // other radar kinds leave it unchanged.
                if (pulse.Lidar && _settings.Mode == ScanMode.Radar)
                {
                    if (radarKind == RadarTargetKind.Scenery)
                    {
                        presented.Lifetime = Math.Max(presented.Lifetime,
                            now + life - presented.Birth);
                        presented.RadarFade = RadarFade.Begin(presented.Birth,
                            presented.Lifetime);
                    }
                    return;
                }
                // A clap is presented continuously from its instant. Later
                // actual ripples may reinforce that surface, but cannot move its
                // fade window. Among automatic ripples the earliest arrival remains.
                if (!presented.Clap || pulse.Clap)
                {
                    // Example: pending dot born 2.0 with life 2 ends at 4.0; at now 1.5 a return
                    // born 1.8 with life 2 moves Birth to 1.8 and sets Lifetime max(2, 2.2), so it
                    // still ends at 4.0.
                    float oldEnd = presented.Birth + presented.Lifetime;
                    presented.Birth = presented.Birth <= now
                        ? Math.Min(presented.Birth, now)
                        : Math.Min(presented.Birth, birth);
                    presented.Lifetime = Math.Max(life, oldEnd - presented.Birth);
                    presented.Strength = Math.Max(presented.Strength,
                        ReturnStrength(pulse, nearest));
                    presented.Lidar = pulse.Lidar;
                    presented.RadarKind = radarKind;
                    presented.TrackedObject = GetColliderFlags(selected.collider, null).Object;
                    presented.Clap = pulse.Clap;
                }
                return;
            }
        }

        int slot;
        // Until the array fills, dots are appended; after that, slots are overwritten in ring
        // order starting from _overwriteCursor.
        if (_dotCount < _dots.Length) slot = _dotCount++;
        else
        {
            slot = _overwriteCursor++ % _dots.Length;
            if (_overwriteCursor >= _dots.Length) _overwriteCursor = 0;
            // A delayed automatic return never displaces a dot that is already visible.
            if (pulse.Automatic && birth > now + 0.1f && _dots[slot].Birth <= now) return;
            // The overwritten dot's cell entry must be dropped before its slot is reused.
            RemoveCell(slot);
        }
        _dots[slot] = new Dot
        {
            Position = selected.point,
            Normal = selected.normal,
            SurfaceId = selected.collider.GetInstanceID(),
            Birth = birth,
            FadeInStart = birth,
            Lifetime = life,
            Strength = pulse.Lidar && _settings.Mode == ScanMode.Radar ? 1f : ReturnStrength(pulse, nearest),
            Lidar = pulse.Lidar,
            RadarKind = radarKind,
            RadarFade = RadarFade.Begin(now, life),
            TrackedObject = GetColliderFlags(selected.collider, null).Object,
            Indexed = pulse.Deduplicate,
            Cell = cell,
            Clap = pulse.Clap
        };
        // Registers the new dot so later returns in the same cell merge into it.
        if (pulse.Deduplicate) _surfaceCells[cell] = slot;
    }

    /// <summary>
    /// Strength falls linearly with distance to 70 percent for claps or 35 percent otherwise at
    /// full range. For example, strength 1 at half range gives 0.675; Lerp clamps, so hits beyond
    /// range stay at the floor.
    /// </summary>
    private static float ReturnStrength(Pulse pulse, float distance)
    {
        return pulse.Strength * Mathf.Lerp(
            1f, pulse.Clap ? 0.7f : 0.35f, distance / pulse.Range);
    }

    /// <summary>
    /// A cached entry is used only if it holds the same collider object, and it is returned
    /// whatever rigRoot is passed, so the first call of the frame decides Local. Object means "has
    /// a rigidbody" in Sonar mode; in Radar mode RadarTargetClassifier sets both Npc and Object.
    /// </summary>
    private ColliderFlags GetColliderFlags(Collider collider, Transform rigRoot)
    {
        int id = collider.GetInstanceID();
        if (_colliderFlags.TryGetValue(id, out ColliderFlags cached)
            && cached.Collider == collider) return cached;
        Transform transform = collider.transform;
        bool local = rigRoot != null
            && (transform == rigRoot || transform.IsChildOf(rigRoot));
        PlayerTarget foreignTarget = null;
        bool foreignPlayer = !local
            && _players.IsPlayerTransform(transform, out foreignTarget);
        cached = new ColliderFlags
        {
            Collider = collider, Local = local, Player = foreignPlayer, Target = foreignTarget,
            Object = _settings.Mode == ScanMode.Sonar && !local
                && !foreignPlayer && collider.attachedRigidbody != null
        };
        if (_settings.Mode == ScanMode.Radar && !cached.Local)
        {
            RadarTargetKind kind = RadarTargetClassifier.Classify(
                collider, cached.Player);
            cached.Npc = kind == RadarTargetKind.Npc;
            cached.Object = kind == RadarTargetKind.Object;
        }
        if (_colliderFlags.Count < ColliderCacheLimit)
            _colliderFlags[id] = cached;
        return cached;
    }

    /// <summary>
    /// Reports whether a sound from the same owner was queued close by within
    /// the pulse interval, so that repeated samples of one sound do not spawn
    /// further echoes.
    /// </summary>
    private bool HasRecentNearbySound(Vector3 origin, float now, Collider owner)
    {
        // Owners are compared directly, so two sounds without an owner match each other. Entries
        // stamped later than now are ignored, and the 0.75 m radius is compared squared.
        foreach (RecentSound previous in _recentSounds)
        {
            if (previous.Valid && previous.Owner == owner
                && now >= previous.Time
                && now - previous.Time < _settings.PulseInterval
                && (origin - previous.Origin).sqrMagnitude
                    < 0.75f * 0.75f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A queued clap always wins. Otherwise it searches round-robin from _pulseCursor, skipping
    /// lidar pulses whose sweep has no new sample yet. Ambient pulses are remembered and returned
    /// only if nothing else qualifies. Other automatic pulses are returned only while allowed.
    /// Returns -1 when no pulse can cast now.
    /// </summary>
    private int NextPulseIndex(bool allowAutomatic, float now)
    {
        int clap = ClapPulseIndex();
        if (clap >= 0) return clap;
        int automatic = -1;
        for (int offset = 0; offset < _pulseCount; ++offset)
        {
            int index = (_pulseCursor + offset) % _pulseCount;
            ref Pulse serviceable = ref _pulses[index];
            if (serviceable.Lidar && serviceable.Next >=
                    ScanStyle.AvailableSamples(
                        now - serviceable.Time, serviceable.SweepDuration,
                        serviceable.Total))
                continue;
            if (serviceable.Kind == EchoKind.Ambient)
            {
                if (allowAutomatic) automatic = index;
                continue;
            }
            if (allowAutomatic || !_pulses[index].Automatic) return index;
        }
        return automatic;
    }

    /// <summary>
    /// Writes only visible dots, packed into the first count slots of the buffers, tracks their
    /// bounding box, uploads the mesh and draws it for this frame.
    /// </summary>
    private void Draw(float now, Transform head)
    {
        if (_mesh == null || _vertices is null || _colors is null
            || _uvs is null || _indices is null)
            return;
        int count = 0;
        float size = _settings.DotSize;
        float visibility = _settings.DotBrightness;
        Quaternion billboardRotation = head.rotation;
        // The billboard axes follow the head and are scaled by dot size, so corner offsets of ±1
        // span a square of twice the size.
        Vector3 right = billboardRotation * Vector3.right; right.x *= size; right.y *= size; right.z *= size;
        Vector3 up = billboardRotation * Vector3.up; up.x *= size; up.y *= size; up.z *= size;
        Vector3 listener = head.position;
        bool coverageEnabled = _coverage.Begin(now, listener.x, listener.y, listener.z, _settings.PlayerRange);
        float colorInverseRange = 1f / _settings.DotColorRange;
        ScanMode mode = _settings.Mode;
        bool radarMode = mode == ScanMode.Radar;
        bool radarPlayers = _settings.RadarPlayers;
        bool radarObjects = _settings.RadarObjects;
        bool radarNpcs = _settings.RadarNpcs;
        ImpactSurfaceGlow impactGlow = mode == ScanMode.EchoLocation
            && _settings.ImpactGlow ? ImpactDots : null;
        ScanColor profileColor = mode == ScanMode.Radar
            ? _settings.RadarColor : _settings.LidarColor;
        ScanColor sonarColor = _settings.SonarColor;
        // radarMode is captured above, so from here Radar uses LiDAR colouring.
        if (mode == ScanMode.Radar) mode = ScanMode.LiDAR;
        bool sonarContrast = _settings.SonarContrast;
        // The distance term for colour is computed only when the chosen palette uses it.
        bool allowObjectColor = mode switch
        {
            ScanMode.EchoLocation => true,
            ScanMode.LiDAR => profileColor == ScanColor.Distance,
            _ => !sonarContrast && sonarColor == ScanColor.Distance,
        };
        Vector2[] boundary = ShapeBoundaries[(int)_settings.Shape];
        int verticesPerDot = VerticesPerDot;
        Span<Vector3> vertexSpan = _vertices.AsSpan();
        Span<Color> colorSpan = _colors.AsSpan();
        float minX = float.PositiveInfinity, minY = minX, minZ = minX;
        float maxX = float.NegativeInfinity, maxY = maxX, maxZ = maxX;
        for (int index = 0; index < _dotCount; ++index)
        {
            ref Dot dot = ref _dots[index];
            if (radarMode && !RadarPolicy.Allows(
                    dot.RadarKind, radarPlayers, radarObjects, radarNpcs)) continue;
            float age = now - dot.Birth;
            // Dots whose wave has not yet arrived are skipped this frame.
            if (age < 0) continue;
            // LiDAR returns hold full opacity until the last 30 per cent of their
            // life; other returns fade over their whole life.
            float fade = dot.Lidar
                ? Math.Clamp((1f - age / dot.Lifetime) / 0.3f, 0f, 1f)
                : Math.Clamp(1f - age / dot.Lifetime, 0f, 1f);
            float strength = dot.Strength * fade * fade * Math.Clamp((now - dot.FadeInStart) / 0.025f, 0f, 1f);
            // In radar mode the radar's envelope and surface opacity replace the age fade
            // entirely.
            if (radarMode)
                strength = dot.Strength * dot.RadarFade.Envelope(now)
                    * _radar.SurfaceOpacity(dot.Position,
                        dot.RadarKind == RadarTargetKind.Scenery);
            if (strength < 0.006f) continue;
            Vector3 position = dot.Position;
            if (coverageEnabled) _coverage.Add(position.x, position.y, position.z);

            // Keep the particle off the coincident surface plane to reduce
            // arbitrary depth ordering between the client dot and scenery.
            Vector3 normal = dot.Normal;
            // Pushes the dot out along its normal by at least 7 mm, or by the billboard's reach
            // along that normal plus 2 mm, whichever is greater.
            float offset = Math.Max(0.007f,
                MathF.Abs(right.x * normal.x + right.y * normal.y + right.z * normal.z)
              + MathF.Abs(up.x * normal.x + up.y * normal.y + up.z * normal.z) + 0.002f);
            position.x += normal.x * offset;
            position.y += normal.y * offset;
            position.z += normal.z * offset;

            float dx = position.x - listener.x, dy = position.y - listener.y, dz = position.z - listener.z;
            (float red, float green, float blue) = ScanStyle.Color(
                mode, profileColor, sonarColor, sonarContrast,
                dot.TrackedObject,
                allowObjectColor ? MathF.Sqrt(dx * dx + dy * dy + dz * dz) * colorInverseRange : 0f);
            Color color = new(red * visibility, green * visibility, blue * visibility, strength);
            // Blends the colour toward (1, 0.88, 0.18) times brightness by the impact amount;
            // alpha is unchanged.
            if (impactGlow is not null)
            {
                float impact = impactGlow.TintAmount(
                    dot.SurfaceId, dot.Position, dot.Normal);
                color.r += (visibility - color.r) * impact;
                color.g += (0.88f * visibility - color.g) * impact;
                color.b += (0.18f * visibility - color.b) * impact;
            }

            // count grows only for drawn dots, which keeps the vertex data contiguous.
            int baseVertex = count++ * verticesPerDot;
            if (position.x < minX) minX = position.x;
            if (position.y < minY) minY = position.y;
            if (position.z < minZ) minZ = position.z;
            if (position.x > maxX) maxX = position.x;
            if (position.y > maxY) maxY = position.y;
            if (position.z > maxZ) maxZ = position.z;
            if (_texturedDots)
            {
                vertexSpan[baseVertex] = DotCorner(position, right, up, -1f, -1f);
                vertexSpan[baseVertex + 1] = DotCorner(position, right, up, -1f, 1f);
                vertexSpan[baseVertex + 2] = DotCorner(position, right, up, 1f, 1f);
                vertexSpan[baseVertex + 3] = DotCorner(position, right, up, 1f, -1f);
                colorSpan.Slice(baseVertex, 4).Fill(color);
            }
            else
            {
                // Untextured dots are a triangle fan with an opaque centre and a
                // transparent rim along the shape boundary.
                vertexSpan[baseVertex] = position;
                colorSpan[baseVertex] = color;
                color.a = 0f;
                for (int segment = 0; segment < CircleSegments; ++segment)
                {
                    vertexSpan[baseVertex + segment + 1] = DotCorner(
                        position, right, up,
                        boundary[segment].x, boundary[segment].y);
                    colorSpan[baseVertex + segment + 1] = color;
                }
            }
        }

        // With no visible dots the mesh is neither uploaded nor drawn this frame.
        if (count == 0) return;
        int indexCount = count * IndicesPerDot;
        int vertexCount = count * verticesPerDot;
        _upload.Upload(_mesh, _vertices, _colors, _uvs, _indices,
            vertexCount, indexCount, false);
        // The box is padded by four dot sizes per axis so billboard corners stay inside it.
        _mesh.bounds = new Bounds(new Vector3((minX + maxX) * 0.5f,
            (minY + maxY) * 0.5f,
            (minZ + maxZ) * 0.5f),
            new Vector3(maxX - minX + size * 4f,
                maxY - minY + size * 4f, maxZ - minZ + size * 4f));
        Graphics.DrawMesh(_mesh, Matrix4x4.identity, _material, 0);
    }

    /// <summary>
    /// Returns centre + right·x + up·y; right and up already include the dot size.
    /// </summary>
    private static Vector3 DotCorner(
        Vector3 center, Vector3 right, Vector3 up, float x, float y)
    {
        return new Vector3
        {
            x = center.x + right.x * x + up.x * y,
            y = center.y + right.y * x + up.y * y,
            z = center.z + right.z * x + up.z * y
        };
    }

    /// <summary>
    /// Resizes the dot array whenever the cap changes, first dropping cell entries for dots past
    /// the new end. Upload buffers only grow, and are rebuilt after DestroyAssets zeroes
    /// _uploadCapacity, so a change of dot topology gets fresh indices.
    /// </summary>
    private void EnsureCapacity(int capacity)
    {
        if (_dots.Length != capacity)
        {
            for (int removed = capacity; removed < _dotCount; ++removed) RemoveCell(removed);
            Array.Resize(ref _dots, capacity);
            _dotCount = Math.Min(_dotCount, capacity);
            _overwriteCursor = 0;
        }
        if (_uploadCapacity >= capacity) return;
        _uploadCapacity = capacity;
        _vertices = new Il2CppStructArray<Vector3>(capacity * VerticesPerDot);
        _colors = new Il2CppStructArray<Color>(capacity * VerticesPerDot);
        _uvs = new Il2CppStructArray<Vector2>(capacity * VerticesPerDot);
        _indices = new Il2CppStructArray<int>(capacity * IndicesPerDot);
        Span<Vector2> coordinates = _uvs.AsSpan();
        Span<int> triangles = _indices.AsSpan();
        // A quad uses triangles (0, 1, 2) and (0, 2, 3). Fan segment i joins the centre, rim i+1
        // and rim (i+1)%12+1, so the last segment closes back to rim 1.
        for (int dot = 0; dot < capacity; ++dot)
        {
            int baseVertex = dot * VerticesPerDot;
            if (_texturedDots)
            {
                coordinates[baseVertex] = new Vector2(0, 0);
                coordinates[baseVertex + 1] = new Vector2(0, 1);
                coordinates[baseVertex + 2] = new Vector2(1, 1);
                coordinates[baseVertex + 3] = new Vector2(1, 0);
                int triangle = dot * 6;
                triangles[triangle] = baseVertex;
                triangles[triangle + 1] = baseVertex + 1;
                triangles[triangle + 2] = baseVertex + 2;
                triangles[triangle + 3] = baseVertex;
                triangles[triangle + 4] = baseVertex + 2;
                triangles[triangle + 5] = baseVertex + 3;
            }
            else
            {
                // Untextured Sprites/Default has no useful built-in circle UV data.
                coordinates.Slice(baseVertex,
                        VerticesPerDot).Fill(new Vector2(0.5f, 0.5f));
                for (int segment = 0; segment < CircleSegments; ++segment)
                {
                    int triangle = dot * IndicesPerDot + segment * 3;
                    triangles[triangle] = baseVertex;
                    triangles[triangle + 1] = baseVertex + segment + 1;
                    triangles[triangle + 2] = baseVertex + (segment + 1) % CircleSegments + 1;
                }
            }
        }
    }

    /// <summary>
    /// Swap-removes expired dots by moving the last live dot into the gap and repointing its cell
    /// entry. read is not advanced, so the moved dot is checked too.
    /// </summary>
    private void ExpireDots(float now)
    {
        for (int read = 0; read < _dotCount;)
        {
            if (now >= _dots[read].Birth + _dots[read].Lifetime)
            {
                RemoveCell(read);
                _dots[read] = _dots[--_dotCount];
                if (read < _dotCount && _dots[read].Indexed)
                    _surfaceCells[_dots[read].Cell] = read;
            }
            else ++read;
        }
    }

    /// <summary>
    /// Only the cell index entry is removed; the dot data stays in place until it is overwritten.
    /// </summary>
    private void RemoveCell(int slot)
    {
        if (_dots[slot].Indexed)
            _surfaceCells.Remove(_dots[slot].Cell);
    }

    /// <summary>
    /// Deduplication key: the collider ID, the hit point floored onto a grid of the given spacing,
    /// one of six facings from the dominant normal axis and sign, and the detail flag. With spacing
    /// 0.04, x = 1.23 falls in cell 30.
    /// </summary>
    private readonly struct SurfaceCell : IEquatable<SurfaceCell>
    {
        private readonly int _collider, _x, _y, _z, _facing;
        private readonly bool _detail;
        internal SurfaceCell(int collider, Vector3 point, Vector3 normal,
            float spacing, bool detail)
        {
            _collider = collider;
            _x = (int)MathF.Floor(point.x / spacing);
            _y = (int)MathF.Floor(point.y / spacing);
            _z = (int)MathF.Floor(point.z / spacing);
            float ax = MathF.Abs(normal.x), ay = MathF.Abs(normal.y), az = MathF.Abs(normal.z);
            _facing = ax > ay && ax > az ? (normal.x < 0f ? 1 : 0)
                : ay > az ? (normal.y < 0f ? 3 : 2) : (normal.z < 0f ? 5 : 4);
            _detail = detail;
        }
        public bool Equals(SurfaceCell other) => _collider == other._collider
            && _x == other._x && _y == other._y && _z == other._z && _facing == other._facing
            && _detail == other._detail;
        public override bool Equals(object obj) => obj is SurfaceCell cell && Equals(cell);
        public override int GetHashCode() =>
            HashCode.Combine(_collider, _x, _y, _z, _facing, _detail);
    }

    /// <summary>
    /// Classification of one collider for the current frame; Target is the foreign player it
    /// belongs to, if any.
    /// </summary>
    private struct ColliderFlags
    {
        internal Collider Collider;
        internal bool Local, Player, Object, Npc;
        internal PlayerTarget Target;
    }

    /// <summary>
    /// Runs backwards because RemovePulse pulls the last pulse into the gap, which has already been
    /// checked. Ambient pulses are also dropped once ContinuousSurroundings is off.
    /// </summary>
    private void PrunePulses(float now)
    {
        for (int i = _pulseCount - 1; i >= 0; --i)
            if ((_pulses[i].Kind == EchoKind.Ambient && !_settings.ContinuousSurroundings)
                || now - _pulses[i].Time > (_pulses[i].Lidar ? 12f
                    : _pulses[i].Kind == EchoKind.Monster ? 6f : QueueLifetime))
                RemovePulse(i);
    }

    private int ClapPulseIndex()
    {
        for (int i = 0; i < _pulseCount; ++i)
            if (_pulses[i].Clap) return i;
        return -1;
    }

    /// <summary>
    /// Reverses the lowest bits of value; with 3 bits, 1 becomes 4 and 6 becomes 3.
    /// </summary>
    private static int ReverseLowBits(int value, int bits)
    {
        int reversed = 0;
        for (int bit = 0; bit < bits; ++bit)
        {
            reversed = (reversed << 1) | (value & 1);
            value >>= 1;
        }
        return reversed;
    }

    /// <summary>
    /// Swap-removal in O(1); the cursor resets to 0 if it now points past the live range.
    /// </summary>
    private void RemovePulse(int index)
    {
        _pulses[index] = _pulses[--_pulseCount];
        if (_pulseCursor >= _pulseCount) _pulseCursor = 0;
    }

    /// <summary>
    /// While ready, it only rebuilds the dot texture after the shape setting changes. Otherwise it
    /// retries at most every 3 s, or every 10 s after six failures. Each retry destroys any partial
    /// assets first, and warnings are limited to the first and sixth attempt.
    /// </summary>
    private void EnsureAssets(float now)
    {
        if (Ready)
        {
            if (_texturedDots && _textureShape != _settings.Shape) UpdateDotTexture();
            return;
        }
        if (now < _nextShaderAttempt) return;
        ++_shaderAttempts;
        _nextShaderAttempt = now + (_shaderAttempts >= ShaderAttempts ? 10f : 3f);
        DestroyAssets();
        try
        {
            Shader shader = null;
            foreach (string name in ShaderNames)
            {
                Shader candidate = QuestShaderBundle.Find(name);
                if (candidate != null && candidate.isSupported)
                {
                    shader = candidate;
                    break;
                }
            }
            if (shader == null)
            {
                if (_shaderAttempts == 1 || _shaderAttempts == ShaderAttempts)
                    _warning($"Echolocation: no supported depth-tested vertex-color shader (attempt {_shaderAttempts}/{ShaderAttempts}).");
                return;
            }
            _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = DefaultDotRenderQueue };
            if (_material.HasProperty("_Color")) _material.SetColor("_Color", Color.white);
            if (_material.HasProperty("_MainTex"))
            {
                // Internal-Colored gets a white texture and untextured fan dots; any other shader
                // with _MainTex gets the generated round-dot texture.
                _texturedDots = shader.name != "Hidden/Internal-Colored";
                if (_texturedDots)
                {
                    _dotTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "EchoLocation.RoundDot", hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                    UpdateDotTexture();
                    _material.SetTexture("_MainTex", _dotTexture);
                }
                else _material.SetTexture("_MainTex", Texture2D.whiteTexture);
            }
            // Depth-tested without depth writes, double-sided and alpha-blended, each set only if
            // the shader exposes that property.
            SetIntIfPresent(_material, "_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            SetIntIfPresent(_material, "_ZWrite", 0);
            SetIntIfPresent(_material, "_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            SetIntIfPresent(_material, "_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            SetIntIfPresent(_material, "_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _mesh = new Mesh { name = "Echolocation.SurfaceReturns", hideFlags = HideFlags.HideAndDontSave };
            _mesh.MarkDynamic();
        }
        catch (Exception ex)
        {
            DestroyAssets();
            if (_shaderAttempts == 1 || _shaderAttempts == ShaderAttempts)
                _warning($"Echolocation render initialization failed ({_shaderAttempts}/{ShaderAttempts}): {ex.Message}");
        }
    }

    /// <summary>
    /// Fills a 32×32 white texture whose alpha comes from DotTexture.Alpha, sampled at coordinates
    /// from 0 to 1 in steps of 1/31, then uploads it without mipmaps.
    /// </summary>
    private void UpdateDotTexture()
    {
        _textureShape = _settings.Shape;
        var pixels = new Il2CppStructArray<Color>(32 * 32);
        for (int y = 0; y < 32; ++y)
            for (int x = 0; x < 32; ++x)
                pixels[y * 32 + x] = new Color(1f, 1f, 1f,
                    DotTexture.Alpha(x / 31f, y / 31f, _textureShape));
        _dotTexture.SetPixels(pixels);
        _dotTexture.Apply(false, false);
    }

    /// <summary>
    /// Zeroing _uploadCapacity and clearing _texturedDots makes EnsureCapacity rebuild the buffers
    /// for whichever topology the next material uses.
    /// </summary>
    private void DestroyAssets()
    {
        _upload.Invalidate();

        if (_dotTexture != null) UnityEngine.Object.Destroy(_dotTexture);
        _dotTexture = null;
        _texturedDots = false;
        _uploadCapacity = 0;
        if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
        if (_material != null) UnityEngine.Object.Destroy(_material);
        _mesh = null;
        _material = null;
    }

    private static void SetIntIfPresent(Material material, string property, int value)
    {
        if (material.HasProperty(property)) material.SetInt(property, value);
    }

    private static bool Finite(Vector3 value)
    {
        return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    }

    /// <summary>
    /// Next counts rays cast out of Total. ShuffleCursor counts bit-reversal draws, which advance
    /// only on lattice samples and may skip ranks.
    /// </summary>
    private struct Pulse
    {
        internal Vector3 Origin;
        internal Quaternion Rotation;
        internal bool Clap, Lidar, Sonar, Automatic, Deduplicate;
        internal EchoKind Kind;
        internal SoundEmitterSurface SurfaceEmission;
        internal Vector3 ListenerOrigin;
        internal int SurfaceRays;
        internal float Strength, Time, Range, Phase, SweepDuration, HeadingX, HeadingZ;
        internal int Total, Next, ShuffleBits, ShuffleCursor;
    }

    /// <summary>
    /// Birth is when the dot becomes visible; Indexed means Cell is registered in _surfaceCells for
    /// this slot.
    /// </summary>
    private struct Dot
    {
        internal Vector3 Position, Normal;
        internal int SurfaceId;
        internal bool Lidar;
        internal bool TrackedObject;
        internal RadarTargetKind RadarKind;
        internal RadarFade RadarFade;
        internal float Birth, FadeInStart, Lifetime, Strength;
        internal bool Indexed, Clap;
        internal SurfaceCell Cell;
    }
    /// <summary>
    /// Valid is false for slots cleared by Reset or never written, so HasRecentNearbySound ignores
    /// them.
    /// </summary>
    private struct RecentSound
    {
        internal Vector3 Origin;
        internal float Time;
        internal Collider Owner;
        internal bool Valid;
    }
}
