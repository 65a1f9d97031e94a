using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Health;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace Echolocation
{
    internal sealed class PlayerEchoes : IDisposable
    {
        private readonly Settings _settings;
        private readonly ScanCoverage _coverage;
        private readonly PlayerTargets _targets;
        private readonly PlayerEchoRenderer _renderer;
        private readonly RadarNpcEchoes _radarNpcs;
        private bool _npcsFirst;
        private readonly FootprintRenderer _footprints;
        private readonly VisibilityRaycaster _rays = new VisibilityRaycaster();
        private readonly Il2CppStructArray<RaycastHit> _groundHits = new(16);
        private readonly Dictionary<int, State> _states = new();
        private readonly HashSet<int> _seen = new();
        private readonly List<int> _removed = new();
        private readonly State[] _drawStates = new State[32];
        private int _first;
        private int _poseFirst;
        private bool _wasEnabled = true;

        private sealed class State
        {
            public PlayerTarget Target;
            public bool Visible;
            public bool Left;
            public float NextRay;
            public float NextStep;
            public float DrawAlpha;
            public float DrawGlow;
            public readonly PlayerRevealState Reveal = new();
            public readonly MovementStepGate Steps = new();
            public readonly MovementReveal Motion = new();
            public State(PlayerTarget target) { Target = target; }
        }

        internal PlayerEchoes(Settings settings, Action<string> warning, ScanCoverage coverage)
        {
            _settings = settings; _radarNpcs = new RadarNpcEchoes(settings, warning); _targets = new PlayerTargets(warning); _renderer = new PlayerEchoRenderer(warning); _coverage = coverage; _footprints = new FootprintRenderer(settings, warning);
        }
        internal string Status => $"{_targets.Status}; original avatar silhouettes ready={_renderer.Ready}";
        internal IReadOnlyList<PlayerTarget> Targets => _targets.Targets;
        internal void PrepareTargets(float now, Transform localRoot) { _targets.Refresh(now, localRoot); _radarNpcs.Prepare(); }
        internal void ObserveRadarNpcHit(Collider collider, float now) => _radarNpcs.Observe(collider, now);
        internal bool IsPlayerTransform(Transform transform, out PlayerTarget owner) => _targets.ContainsPlayerTransform(transform, out owner);
        internal void ObserveScanHit(PlayerTarget target, float now)
        {
            if (_settings.PlayerHighlights && target.Alive)
            {
                var state = GetState(target); state.Reveal.Scan(_settings.Mode, now, _settings.ScanPlayerLifetime); state.Visible = true;
                // Delays the next line-of-sight ray so the visibility set by this scan hit stands
                // for one interval.
                state.NextRay = now + DetectionWorkBudget.VisibilityInterval(_settings.PerformanceLevel, Time.unscaledDeltaTime);
            }
        }
        private State GetState(PlayerTarget target)
        {
            int key = target.Root.GetInstanceID();
            // A new PlayerTarget object for the same root instance ID replaces the old state, so
            // reveal timing never carries over to a different target.
            if (!_states.TryGetValue(key, out var state) || !ReferenceEquals(state.Target, target)) _states[key] = state = new State(target);
            return state;
        }
        internal void ObserveSound(EchoEvent echo, Transform localRoot)
        {
            if (!_settings.PlayerHighlights || _settings.Mode != ScanMode.EchoLocation || echo.Kind != EchoKind.Voice || echo.VoiceLevel < _settings.VoiceRevealThreshold || !float.IsFinite(echo.Time)) return;
            _targets.Refresh(echo.Time, localRoot);
            var owner = _targets.FindSoundOwner(echo);
            if (owner != null && owner.Alive) GetState(owner).Reveal.Voice(_settings.Mode, echo.Time, echo.VoiceLevel, _settings.VoiceRevealThreshold, _settings.PlayerRevealLifetime, _settings.VoiceLoudThreshold);
        }
        internal void Tick(float now, Transform head, Transform localRoot, RadarScanner radar = null)
        {
            bool playersEnabled = _settings.PlayerHighlights && (_settings.Mode != ScanMode.Radar || _settings.RadarPlayers);
            bool npcsEnabled = _settings.Mode == ScanMode.Radar && _settings.RadarNpcs;
            if (!playersEnabled && !npcsEnabled)
            {
                // Everything is cleared once on the switch to disabled, not on every disabled
                // frame.
                if (_wasEnabled) { _states.Clear(); _renderer.Reset(); _footprints.Reset(); _radarNpcs.Reset(); }
                _wasEnabled = false;
                return;
            }
            _wasEnabled = true;
            _targets.Refresh(now, localRoot);
            _renderer.BeginFrame(now, _settings.PerformanceLevel);
            if (npcsEnabled && _npcsFirst) _radarNpcs.Draw(now, _renderer);
            if (!npcsEnabled) _radarNpcs.Reset();
            _footprints.Begin(now, head);
            var targets = _targets.Targets;
            var origin = head.position;
            _seen.Clear();
            // Footprint ground rays have their own allowance, equal to the visibility ray budget
            // but counted separately.
            int rays = _settings.PlayerRayBudget, footprintRays = _settings.PlayerRayBudget;
            float rayInterval = DetectionWorkBudget.VisibilityInterval(_settings.PerformanceLevel, Time.unscaledDeltaTime);
            int count = playersEnabled ? Math.Min(targets.Count, _drawStates.Length) : 0;
            // The start index advances each frame so the shared ray and footprint budgets reach a
            // different target first; with one target it stays 0.
            if (count > 0) _first = (_first + 1) % count;
            // Cleared every frame so a target that is skipped this frame is never drawn from last
            // frame's slot.
            Array.Clear(_drawStates, 0, _drawStates.Length);
            for (int offset = 0; offset < count; offset++)
            {
                int i = (_first + offset) % count;
                var target = targets[i]; if (!target.Alive) continue;
                // Marked as seen before the range checks, so players out of range or outside
                // coverage keep their state; only dead or uncapped targets lose it below.
                int key = target.Root.GetInstanceID(); _seen.Add(key);
                var state = GetState(target);
                var chest = target.ChestPosition;
                float playerDistance = Vector3.Distance(origin, chest);
                if (!float.IsFinite(playerDistance) || playerDistance > _settings.PlayerRange)
                {
                    // Step and motion tracking restart, so a player coming back into range is
                    // measured from a fresh sample rather than across the gap.
                    state.Steps.Reset(); state.Motion.Reset(); continue;
                }
                float coverageGain = _settings.Mode == ScanMode.EchoLocation
                    ? _coverage.Gain(now, chest.x, chest.y, chest.z, origin.x, origin.y, origin.z, _settings.PlayerRange, _settings.DetectionMargin)
                    : 1f;
                if (_settings.Mode == ScanMode.EchoLocation && coverageGain <= 0.01f)
                {
                    state.Steps.Reset(); state.Motion.Reset(); continue;
                }
                _footprints.Allow(target);
                if (now >= state.NextStep)
                {
                    // Movement is sampled at most every 0.05 s (20 times a second) whatever the
                    // frame rate.
                    state.NextStep = now + 0.05f; var position = target.MovementPosition;
                    bool fast = state.Motion.Tick(now, position.x, position.y, position.z, _settings.MovementThreshold);
                    state.Reveal.Movement(_settings.Mode, now, fast && _settings.RunningReveal, _settings.PlayerRevealLifetime);
                    bool step = state.Steps.Tick(now, position.x, position.y, position.z);
                    // A footprint needs running, a detected step, the setting on, budget left and
                    // a target that is already revealed.
                    if (fast && step && _settings.PlayerFootprints && footprintRays > 0 && state.Reveal.Opacity(_settings.Mode, now) > 0.01f)
                    {
                        footprintRays--;
                        // Feet alternate only when a footprint was actually placed, so a failed
                        // ground ray retries the same foot.
                        if (TryGround(target, state.Left, out var ground)) { _footprints.Add(now, target, ground.point, ground.normal, target.Root.forward, state.Left); state.Left = !state.Left; }
                    }
                }
                if (_settings.Mode == ScanMode.Radar && radar != null && radar.Contains(now, chest) && now >= state.NextRay && rays > 0)
                {
                    // In radar mode a target inside the live scanner gets a line-of-sight ray, and
                    // only a visible target is revealed by it.
                    rays--; state.Visible = _rays.CanSee(origin, localRoot, target.Root, target.HeadPosition, chest); state.NextRay = now + rayInterval; if (state.Visible) state.Reveal.Scan(_settings.Mode, now, _settings.ScanPlayerLifetime);
                }
                float opacity = state.Reveal.Opacity(_settings.Mode, now);
                if (_settings.Mode == ScanMode.EchoLocation) opacity *= coverageGain;
                if (opacity < 0.01f) continue;
                // This ray keeps line of sight current for already revealed targets; the radar
                // check above pushes NextRay forward, so one target never casts twice in a frame.
                if (now >= state.NextRay && rays > 0) { rays--; state.NextRay = now + rayInterval; state.Visible = _rays.CanSee(origin, localRoot, target.Root, target.HeadPosition, chest); }
                state.DrawAlpha = opacity; state.DrawGlow = state.Reveal.Glow(_settings.Mode, now) * coverageGain;
                // Slots are indexed by target position, not by loop offset, so the draw loop below
                // can start at any target and still find each one.
                _drawStates[i] = state;
            }
            int firstRenderer = count > 0 ? _poseFirst % count : 0;
            for (int offset = 0; offset < count; offset++)
            {
                int i = (firstRenderer + offset) % count;
                var state = _drawStates[i];
                if (state == null) continue;
                bool poseUsed = _renderer.PoseWorkUsed;
                // Outside echolocation the last scan time is passed so the silhouette stays frozen
                // at that scan; NaN asks for the live pose.
                _renderer.Draw(now, state.Target, state.Visible, state.DrawAlpha, _settings.Mode == ScanMode.Sonar && _settings.SonarContrast,
                    _settings.Mode == ScanMode.EchoLocation ? float.NaN : state.Reveal.LastScan, state.DrawGlow);
                // Once this target is the first to spend pose work this frame, the next frame
                // starts after it, so snapshot baking rotates across players instead of always
                // favouring the same one.
                if (!poseUsed && _renderer.PoseWorkUsed) _poseFirst = (i + 1) % count;
            }
            _removed.Clear();
            // Keys are gathered first because the dictionary cannot be changed while it is being
            // enumerated.
            foreach (var pair in _states) if (!_seen.Contains(pair.Key)) _removed.Add(pair.Key);
            foreach (int key in _removed) _states.Remove(key);
            if (npcsEnabled && !_npcsFirst) _radarNpcs.Draw(now, _renderer);
            // NPCs and players swap who draws first only on frames that spent pose work, so
            // neither side always gets the pose budget first.
            if (_renderer.PoseWorkUsed) _npcsFirst = !_npcsFirst;
            _footprints.End(now);
        }
        private bool TryGround(PlayerTarget target, bool left, out RaycastHit ground)
        {
            ground = default;
            var foot = left ? target.LeftFoot : target.RightFoot;
            // From the foot the ray starts 0.25 above it and reaches 0.3 below it; without a foot
            // it starts 0.5 below the chest and reaches 1.7 below it.
            var start = foot != null ? foot.position + Vector3.up * 0.25f : target.ChestPosition - Vector3.up * 0.5f;
            float max = foot != null ? 0.55f : 1.2f;
            // Layer 2 is Unity's built-in Ignore Raycast layer; triggers are ignored so only solid
            // ground can take a footprint.
            int count = Physics.RaycastNonAlloc(start, Vector3.down, _groundHits, max, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped the real closest hit, so no footprint is placed
            // rather than trusting a partial list.
            if (count >= _groundHits.Length) return false;
            float best = max; bool found = false;
            for (int i = 0; i < count; i++)
            {
                // Surfaces with normal.y below 0.35 (steeper than roughly 70 degrees) are treated
                // as walls, not ground.
                var hit = _groundHits[i]; if (hit.collider == null || hit.distance >= best || hit.normal.y < .35f) continue;
                // The player's own colliders would otherwise give a footprint on their body.
                var t = hit.collider.transform; if (t == target.Root || t.IsChildOf(target.Root)) continue;
                best = hit.distance; ground = hit; found = true;
            }
            return found;
        }
        internal void Reset() { _radarNpcs.Reset(); _states.Clear(); _targets.Reset(); _renderer.Reset(); _footprints.Reset(); Array.Clear(_drawStates, 0, _drawStates.Length); _first = _poseFirst = 0; _npcsFirst = false; }
        public void Dispose() { Reset(); _renderer.Dispose(); _footprints.Dispose(); }
    }

    internal sealed class PlayerEchoRenderer : IDisposable
    {
        internal bool PoseWorkUsed => _work.Used;
        private sealed class CachedMesh
        {
            internal Renderer Renderer; internal Mesh Source; internal Mesh Mesh; internal Transform AvatarRoot; internal Transform RootBone; internal Vector3 BakedScale;
            internal bool BoundsValidated; internal int Vertices; internal Il2CppStructArray<Color> White; internal float LastSeen;
            internal Matrix4x4 PendingScanMatrix;
            internal Matrix4x4 ScanMatrix;
            internal bool HasScanMatrix;
            internal readonly SilhouettePoseState Pose = new();
            internal float PendingScanTime = float.NegativeInfinity;
        }

        private const int MaxMeshVertices = 500_000;
        private const int MaxCachedVertices = 2_000_000;
        private readonly Action<string> _warning;
        private readonly Dictionary<int, CachedMesh> _meshes = new();
        private readonly List<int> _expired = new();
        private readonly DetectionWorkBudget _work = new();
        private Material _material;
        private MaterialPropertyBlock _block;
        private Mesh _voiceMarker;
        private int _quality;
        private float _frameSeconds;
        private int _draws;
        private int _attempts;
        private int _cachedVertices;
        private float _now;
        private float _nextAttempt;
        private float _nextCleanup;
        private float _nextWarning;
        private bool _disposed;

        internal PlayerEchoRenderer(Action<string> warning) { _warning = warning; }
        internal bool Ready => !_disposed && _material != null;

        internal void BeginFrame(float now, int quality = 1)
        {
            _now = now; _quality = quality; _frameSeconds = Time.unscaledDeltaTime;
            // At most 96 draws per frame across all targets; each target is also capped at 64.
            _work.BeginFrame(now, quality, _frameSeconds); _draws = 96;
            if (_disposed) return;
            EnsureMaterial();
            if (now < _nextCleanup) return;
            _nextCleanup = now + .5f; _expired.Clear();
            // Meshes whose renderer is gone or unseen for 12 s are freed, checked at most twice a
            // second.
            foreach (var pair in _meshes) if (pair.Value.Renderer == null || now - pair.Value.LastSeen > 12f) _expired.Add(pair.Key);
            foreach (int key in _expired) Remove(key);
        }

        internal void Draw(float now, PlayerTarget target, bool visible, float alpha, bool forceRed = false, float scanTime = float.NaN, float voiceGlow = 0f)
        {
            if (_disposed || _material == null || !target.Alive || alpha < .01f) return;
            // Green means in line of sight; red means hidden or forced red by sonar contrast.
            // Alpha is scaled to at most 0.85.
            var color = visible && !forceRed ? new Color(.08f, 1f, .18f, alpha * .85f) : new Color(1f, .06f, .03f, alpha * .85f);
            // A loud voice pulls the colour up to 60% toward near-white.
            if (voiceGlow > 0f) color = Color.Lerp(color, new Color(1f, 1f, .95f, alpha), Mathf.Clamp01(voiceGlow) * .6f);
            _block.Clear(); _block.SetColor("_Color", color);
            int count = Math.Min(target.Renderers.Length, 32), drawn = 0, limit = 64;
            int first = count > 0 ? target.NextMesh % count : 0;
            for (int offset = 0; offset < count; offset++)
            {
                if (limit <= 0 || _draws <= 0) break;
                int i = (first + offset) % count;
                Renderer renderer = target.Renderers[i];
                try
                {
                    // Follow only the visible renderers beneath the avatar root.
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                        (renderer.transform != target.AvatarRoot && !renderer.transform.IsChildOf(target.AvatarRoot))) continue;
                    var skinned = renderer.TryCast<SkinnedMeshRenderer>();
                    Mesh source = skinned != null ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                    if (source == null || source.vertexCount == 0 || source.vertexCount > MaxMeshVertices) continue;
                    int vertexCount = source.vertexCount;
                    int key = renderer.GetInstanceID();
                    Transform root = skinned != null ? skinned.rootBone : null;
                    Vector3 currentScale = skinned != null ? skinned.transform.lossyScale : Vector3.one;
                    if (!EchoMeshSpace.SameScale(currentScale, currentScale)) continue;
                    if (_meshes.TryGetValue(key, out var cached))
                    {
                        // Any change of renderer, mesh, avatar, root bone or vertex count makes
                        // the cached clone invalid.
                        if (cached.Renderer != renderer || cached.Source != source || cached.AvatarRoot != target.AvatarRoot ||
                            cached.RootBone != root || cached.Vertices != vertexCount) { Remove(key); cached = null; }
                    }
                    if (cached == null)
                    {
                        // The budget is checked before allocating, so an over-budget frame creates
                        // no empty cache entries.
                        if (!_work.CanStart(vertexCount)) continue;
                        while (_meshes.Count >= 128 || _cachedVertices + vertexCount > MaxCachedVertices) EvictOldest();
                        var clone = new Mesh { name = "Echolocation.PlayerEcho", hideFlags = HideFlags.HideAndDontSave };
                        cached = new CachedMesh { Renderer = renderer, Source = source, AvatarRoot = target.AvatarRoot, RootBone = root, Vertices = vertexCount, Mesh = clone };
                        _meshes[key] = cached; _cachedVertices += vertexCount;
                    }
                    cached.LastSeen = now;
                    bool scanned = float.IsFinite(scanTime);
                    if (cached.Pose.NewScan(scanTime) && scanTime > cached.PendingScanTime)
                    {
                        // Without a placement for the new scan this renderer is skipped for the
                        // frame, and the pending scan is not replaced.
                        if (!EchoMeshSpace.TryGetTransformMatrix(renderer, skinned, out var scanMatrix)) continue;
                        cached.PendingScanTime = scanTime;
                        cached.PendingScanMatrix = scanMatrix;
                    }
                    bool scaleChanged = skinned != null && cached.Pose.HasSnapshot && !EchoMeshSpace.SameScale(cached.BakedScale, currentScale);
                    if (cached.Pose.TryBegin(now, scanTime, skinned != null, scaleChanged, vertexCount, _work))
                    {
                        long started = System.Diagnostics.Stopwatch.GetTimestamp();
                        try
                        {
                            // The next frame's pose work starts at the following renderer of this
                            // target.
                            target.NextMesh = (i + 1) % count;
                            cached.BoundsValidated = false;
                            if (skinned != null) skinned.BakeMesh(cached.Mesh, false);
                            else
                            {
                                // Static meshes are copied whole, and the previous copy is
                                // destroyed first so clones do not pile up.
                                UnityEngine.Object.Destroy(cached.Mesh);
                                cached.Mesh = UnityEngine.Object.Instantiate(source);
                                cached.Mesh.hideFlags = HideFlags.HideAndDontSave;
                            }
                            cached.Mesh.RecalculateBounds();
                            int bakedVertices = cached.Mesh.vertexCount;
                            // The all-white vertex color array is rebuilt only when the baked
                            // vertex count changes.
                            if (cached.White == null || cached.White.Length != bakedVertices)
                            {
                                cached.White = new Il2CppStructArray<Color>(bakedVertices);
                                cached.White.AsSpan().Fill(Color.white);
                            }
                            cached.Mesh.SetColors(cached.White);
                            cached.BakedScale = currentScale;
                            cached.Pose.Complete(now, scanTime, skinned != null, _quality, vertexCount, _frameSeconds);
                        }
                        finally
                        {
                            // Reported in finally so time spent on a failed bake still counts
                            // against the frame budget.
                            _work.Complete((System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 /
                                System.Diagnostics.Stopwatch.Frequency);
                        }
                    }
                    // A live skinned silhouette whose scale no longer matches its bake would be
                    // drawn at the wrong size, so it waits for a rebake.
                    if (!cached.Pose.HasSnapshot || cached.Mesh.vertexCount == 0 ||
                        (!scanned && skinned != null && !EchoMeshSpace.SameScale(cached.BakedScale, currentScale))) continue;
                    bool createsScanAppearance = cached.Pose.CanCommitScan(scanTime, skinned != null);
                    Matrix4x4 transform;
                    if (scanned && !createsScanAppearance && cached.HasScanMatrix) transform = cached.ScanMatrix;
                    else if (!EchoMeshSpace.TryGetDrawMatrix(renderer, skinned, cached.Mesh, out transform, !cached.BoundsValidated))
                    {
                        // Refuse a snapshot whose bounds do not match rather than drawing a floating silhouette beside the player.
                        if (now >= _nextWarning) { _nextWarning = now + 10f; _warning("Skipped a player echo snapshot whose bounds do not match its avatar."); }
                        continue;
                    }
                    cached.BoundsValidated = true;
                    // The placement captured at scan time becomes the drawn one only when this
                    // snapshot is committed as the scan's appearance.
                    if (createsScanAppearance)
                    {
                        cached.Pose.CommitScan(scanTime, skinned != null);
                        cached.ScanMatrix = cached.PendingScanMatrix;
                        cached.HasScanMatrix = true;
                    }
                    if (scanned)
                    {
                        // A scanned silhouette stays where its scan captured it; without a captured placement it is skipped.
                        if (!cached.HasScanMatrix) continue;
                        transform = cached.ScanMatrix;
                    }
                    int before = _draws;
                    for (int m = 0; m < cached.Mesh.subMeshCount; m++)
                    {
                        if (limit <= 0 || _draws <= 0) break;
                        Graphics.DrawMesh(cached.Mesh, transform, _material, 0, null, m, _block, ShadowCastingMode.Off, false, null,
                            LightProbeUsage.Off, null); _draws--; limit--;
                    }
                    // Counts renderers that issued at least one draw, not submeshes.
                    if (_draws < before) drawn++;
                }
                catch (Exception ex) { if (now >= _nextWarning) { _nextWarning = now + 10f; _warning("Player echo mesh: " + ex.Message); } }
            }
        }

        private void EnsureMaterial()
        {
            if (_material != null || _now < _nextAttempt) return;
            // Retries every 2 s for the first five attempts, then every 10 s.
            _attempts++; _nextAttempt = _now + (_attempts >= 6 ? 10f : 2f);
            // Draw on top of everything, without depth writes, two-sided and alpha-blended.
            foreach (string name in new[] { "Hidden/Internal-Colored", "GUI/Text Shader" })
            {
                var shader = QuestShaderBundle.Find(name);
                if (shader == null || !shader.isSupported) continue;
                var material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 5000 };
                // Internal-Colored is only usable if depth test and depth write can be overridden;
                // otherwise the outline would be hidden behind walls.
                if (name == "Hidden/Internal-Colored" && (!material.HasProperty("_ZTest") || !material.HasProperty("_ZWrite")))
                { UnityEngine.Object.Destroy(material); continue; }
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
                Set(material, "_ZTest", (int)CompareFunction.Always); Set(material, "_ZWrite", 0); Set(material, "_Cull", (int)CullMode.Off); Set(material, "_SrcBlend", (int)BlendMode.SrcAlpha); Set(material, "_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                _material = material; _block = new MaterialPropertyBlock(); return;
            }
            // Warns only on the first and sixth failure to avoid repeating the message.
            if (_attempts == 1 || _attempts == 6) _warning("Player echo highlight shader unavailable.");
        }
        private void EvictOldest() { int oldestKey = 0; float oldest = float.PositiveInfinity; foreach (var pair in _meshes) if (pair.Value.LastSeen < oldest) { oldest = pair.Value.LastSeen; oldestKey = pair.Key; } Remove(oldestKey); }
        private void Remove(int key) { if (_meshes.TryGetValue(key, out var cached)) { if (cached.Mesh != null) UnityEngine.Object.Destroy(cached.Mesh); _cachedVertices -= cached.Vertices; _meshes.Remove(key); } }
        internal void Reset() { _work.Reset();
            foreach (var cached in _meshes.Values) if (cached.Mesh != null) UnityEngine.Object.Destroy(cached.Mesh);
            _meshes.Clear(); _cachedVertices = 0; _attempts = 0; _nextAttempt = _nextCleanup = 0;
            if (_voiceMarker != null) UnityEngine.Object.Destroy(_voiceMarker); _voiceMarker = null; }
        /// <summary>
        /// Safe to call twice; the first call sets the flag before anything is released.
        /// </summary>
        public void Dispose() { if (_disposed) return; _disposed = true; Reset(); if (_material != null) UnityEngine.Object.Destroy(_material); _material = null; _block = null; }
        private static void Set(Material material, string name, int value) { if (material.HasProperty(name)) material.SetInt(name, value); }
    }

    internal sealed class PlayerRevealState
    {
        private readonly EchoReveal _sound = new(), _scan = new(), _glow = new();
        private float _lastScan = float.NegativeInfinity;
        public float LastScan => _lastScan;
        public void Voice(ScanMode mode, float now, float level, float threshold, float lifetime, float loudThreshold = 0.08f)
        {
            if (mode != ScanMode.EchoLocation) return;
            float strength = VoiceResponse.Strength(level, threshold, loudThreshold);
            if (strength <= 0f) return;
            _sound.Schedule(now, lifetime, strength);
            float loudness = VoiceResponse.Loudness(level, threshold, loudThreshold);
            if (loudness > 0f) _glow.Schedule(now, lifetime, loudness);
        }
        public void Movement(ScanMode mode, float now, bool fast, float lifetime)
        { if (mode == ScanMode.EchoLocation && fast) _sound.Schedule(now, lifetime, .9f); }
        public void Scan(ScanMode mode, float now, float lifetime)
        {
            // Scans are ignored in echolocation, for non-finite times, and within 0.05 s of the
            // previous scan, so a burst of hits does not restart the fade.
            if (mode == ScanMode.EchoLocation || !float.IsFinite(now) || now - _lastScan < .05f) return;
            _lastScan = now; _scan.Schedule(now, lifetime, 1f);
        }
        public float Glow(ScanMode mode, float now) => mode == ScanMode.EchoLocation ? _glow.Opacity(now) : 0f;
        /// <summary>
        /// Echolocation fades by sound and running; the other modes fade by scan.
        /// </summary>
        public float Opacity(ScanMode mode, float now) => (mode == ScanMode.EchoLocation ? _sound : _scan).Opacity(now);
    }

    internal sealed class PlayerTarget
    {
        internal Transform Root, AvatarRoot, Head, LeftFoot, RightFoot, Pelvis;
        internal int FusionPlayerId = -1;
        internal FootstepSFX[] Footsteps = Array.Empty<FootstepSFX>();
        internal Renderer[] Renderers = Array.Empty<Renderer>();
        internal float NextComponents; internal int NextMesh;
        internal Vector3 MovementPosition { get { return TryPosition(Pelvis, out var origin) ? origin : ChestPosition; } }
        /// <summary>
        /// Alive needs a finite head or root position, not just live objects.
        /// </summary>
        internal bool Alive => Root != null && AvatarRoot != null && Root.gameObject.activeInHierarchy && (TryPosition(Head, out _) || TryPosition(Root, out _));
        /// <summary>
        /// Falls back from 0.3 below the head to 1 above the root, then to the world origin.
        /// </summary>
        internal Vector3 ChestPosition => TryPosition(Head, out var head) ? head - Vector3.up * .3f : TryPosition(Root, out var root) ? root + Vector3.up : Vector3.zero;
        internal Vector3 HeadPosition => TryPosition(Head, out var head) ? head : ChestPosition + Vector3.up * .5f;
        private static bool TryPosition(Transform transform, out Vector3 position)
        { position = default; try { if (transform == null) return false; position = transform.position; return Finite(position); } catch (Exception) { return false; } }
        internal static bool Finite(Vector3 value) => float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    }
}
