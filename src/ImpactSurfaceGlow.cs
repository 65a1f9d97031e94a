/*
 * Turns player impacts, footsteps and screen markers into visual and audio echo data.
 * ImpactSurfaceGlow gets collisions from Harmony postfixes on PC or from an event collector on
 * standalone builds. It keeps a few short-lived glow patches where a rig strikes a world collider,
 * ages them in Tick, and answers per-surface tint queries through TintAmount. LocomotionInput
 * samples the feet or rig root every 50 ms, raycasts for ground, and emits footstep events from
 * walked distance or from landings. MarkerBatch collects camera-facing quads and triangles between
 * Begin and Flush, then draws them as one dynamic mesh.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace Echolocation;

internal sealed class ImpactSurfaceGlow : IDisposable
{
    /// <summary>
    /// The static postfixes reach the live object through this field. The most recently constructed
    /// instance wins, and Dispose clears the field only if it still points to that instance.
    /// </summary>
    private static ImpactSurfaceGlow _instance;

    /// <summary>
    /// Center and Normal are kept in the surface's local space, so the mark follows a moving
    /// collider. Tick fills WorldCenter, WorldNormal and Fade, and TintAmount reads them.
    /// </summary>
    private sealed class Patch
    {
        public Collider Surface;
        public int SurfaceId;
        public Vector3 Center, Normal, Scale, WorldCenter, WorldNormal;
        public float Birth, Radius, Lifetime, Fade;
    }

    private readonly Settings _settings;
    private readonly Func<Transform> _head;
    private readonly Action<string> _warning;
    private readonly List<Patch> _patches = new(8);
    /// <summary>
    /// Holds eight preallocated patches that Release recycles. The active limit is at most 8, so
    /// the pool covers every live patch.
    /// </summary>
    private readonly Stack<Patch> _pool = new(8);
    private readonly HarmonyLib.Harmony _harmony = new("SyneRex.EchoLocation.ImpactGlow");
    /// <summary>
    /// Earliest time another hit is accepted; set 0.075 s after each accepted hit.
    /// </summary>
    private float _nextCapture;
    private float _nextWarning;
    /// <summary>
    /// Counts the capture calls made in the frame recorded in _captureFrame.
    /// </summary>
    private int _callbacks;
    private int _captureFrame = -1;
    private QuestImpactEvents _questEvents;
    private bool _disposed;
    private bool _hooksAttempted;
    internal int AcceptedHits { get; private set; }

    internal string Status => Enabled
        ? RuntimePlatformInfo.Standalone
            ? $"Quest collector events={_questEvents?.Count ?? 0}; hits={AcceptedHits}; markers={_patches.Count}"
            : $"PC collision hooks; hits={AcceptedHits}; markers={_patches.Count}"
        : "Yellow impact dots off (EchoLocation only)";

    /// <summary>
    /// Hooks are not installed here; the first enabled Tick installs them through EnsureHooks.
    /// </summary>
    public ImpactSurfaceGlow(Settings settings, Func<Transform> head, Action<string> warning)
    {
        _settings = settings;
        _head = head;
        _warning = warning;
        for (int i = 0; i < 8; i++) _pool.Push(new Patch());
        _instance = this;
    }

    /// <summary>
    /// On standalone builds, only the event collector is created, and only once. Elsewhere
    /// _hooksAttempted is set before patching, so a failed hook is not retried every tick. The same
    /// flag later decides whether Dispose unpatches.
    /// </summary>
    private void EnsureHooks()
    {
        if (RuntimePlatformInfo.Standalone)
        {
            _questEvents ??= new QuestImpactEvents(CaptureRelevant, _warning);
            return;
        }
        if (_hooksAttempted) return;
        _hooksAttempted = true;
        Hook(typeof(Il2CppSLZ.Marrow.ImpactSFX), "OnCollisionEnter", nameof(ImpactPostfix));
        Hook(typeof(Il2CppSLZ.Marrow.CollisionCollector), "OnCollisionEnter", nameof(CollectorPostfix));
        Hook(typeof(Il2CppSLZ.Marrow.PhysHand), "CollisionRelay", nameof(HandPostfix));
    }
    /// <summary>
    /// Looks up the overload that takes a single Collision. A missing target or handler becomes a
    /// warning instead of an exception.
    /// </summary>
    private void Hook(Type type, string method, string handler)
    {
        try
        {
            var original = type.GetMethod(method, [typeof(Collision)]);
            var postfix = typeof(ImpactSurfaceGlow).GetMethod(handler, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            if (original is null || postfix is null) throw new MissingMethodException(type.Name, method);
            _harmony.Patch(original, postfix: new HarmonyLib.HarmonyMethod(postfix));
        }
        catch (Exception ex) { _warning($"Impact glow hook unavailable for {type.Name}: {ex.Message}"); }
    }
    /// <summary>
    /// Harmony passes the original's first argument as __0. After Dispose clears _instance, these
    /// postfixes do nothing.
    /// </summary>
    private static void ImpactPostfix(Il2CppSLZ.Marrow.ImpactSFX __instance, Collision __0) => _instance?.Capture(__0);
    private static void CollectorPostfix(Il2CppSLZ.Marrow.CollisionCollector __instance, Collision __0) => _instance?.Capture(__0);
    private static void HandPostfix(Il2CppSLZ.Marrow.PhysHand __instance, Collision __0) => _instance?.Capture(__0);

    private bool Enabled => !_disposed && ImpactGlowStyle.Enabled(_settings.Enabled, _settings.ImpactGlow, _settings.Mode);
    /// <summary>
    /// Returns the rig that owns the collider. For an attached interactable, it returns the rig of
    /// the hand at index 0 holding it. Otherwise it returns null.
    /// </summary>
    private static Il2CppSLZ.Marrow.RigManager Owner(Collider collider)
    {
        var rig = collider.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>();
        if (rig != null) return rig;
        var host = collider.GetComponentInParent<Il2CppSLZ.Marrow.InteractableHost>();
        var hand = host != null && host.IsAttached ? host.GetHand(0) : null;
        return hand == null ? null : hand.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>();
    }

    /// <summary>
    /// Examines at most the first four contacts and stops at the first one CaptureContact reports
    /// as handled.
    /// </summary>
    private void Capture(Collision collision)
    {
        if (collision is null || !BeginCapture()) return;
        float now = Time.unscaledTime;
        try
        {
            for (int i = 0; i < Math.Min(collision.contactCount, 4); i++)
            {
                var contact = collision.GetContact(i);
                if (CaptureContact(contact.thisCollider, contact.otherCollider, contact.point, contact.normal, collision.relativeVelocity, now)) break;
            }
        }
        catch (Exception ex) { Warn(now, ex); }
    }

    /// <summary>
    /// Rejects calls during the cooldown and allows 24 calls per rendered frame. The counter resets
    /// whenever Time.frameCount changes, and it counts calls that later fail the contact filters
    /// too.
    /// </summary>
    private bool BeginCapture()
    {
        if (!Enabled || Time.unscaledTime < _nextCapture) return false;
        if (_captureFrame != Time.frameCount) { _captureFrame = Time.frameCount; _callbacks = 0; }
        return ++_callbacks <= 24;
    }

    /// <summary>
    /// On standalone builds, each relevant collision carries exactly one contact.
    /// </summary>
    private void CaptureRelevant(Il2CppSLZ.Marrow.CollisionCollector.RelevantCollision contact)
    {
        if (contact is null || !BeginCapture()) return;
        float now = Time.unscaledTime;
        try { CaptureContact(contact.colliderSelf, contact.collider, contact.point, contact.normal, contact.relativeVelocity, now); }
        catch (Exception ex) { Warn(now, ex); }
    }

    /// <summary>
    /// A true result means "handled", either as a new patch or as a merge, and it ends Capture's
    /// contact loop. The velocity filter requires a relative speed of at least 0.8, since 0.8² =
    /// 0.64. The dot test requires an impact component along the normal of at least 0.8. For
    /// example, a speed of 2 at 70° to a unit normal gives 2·cos70° ≈ 0.68, which is rejected.
    /// </summary>
    private bool CaptureContact(Collider self, Collider other, Vector3 point, Vector3 normal, Vector3 velocity, float now)
    {
        var head = _head();
        if (head == null || self == null || other == null || !PlayerTarget.Finite(velocity) || velocity.sqrMagnitude < 0.64f ||
            !PlayerTarget.Finite(point) || !PlayerTarget.Finite(normal) || normal.sqrMagnitude < 0.5f || Math.Abs(Vector3.Dot(velocity, normal)) < 0.8f) return false;
        var localOwner = Owner(self) != null;
        var remoteOwner = Owner(other) != null;
        // Exactly one side must belong to a rig, so rig-on-rig and world-on-world contacts are
        // dropped.
        if (localOwner == remoteOwner) return false;
        // The surface is the side without a rig. The normal is negated when that side is self,
        // which gives both cases the same orientation relative to the surface.
        var surface = localOwner ? other : self; if (!localOwner) normal = -normal;
        if (surface.isTrigger || Vector3.Distance(head.position, point) > Math.Min(30f, _settings.PlayerRange)) return false;
        normal = normal.normalized;
        // A hit within 0.2 s and 0.2 m of a patch on the same surface counts as handled. It
        // creates no patch and does not restart the cooldown.
        foreach (var existing in _patches)
            if (existing.Surface == surface && now - existing.Birth < 0.2f && Vector3.Distance(surface.transform.TransformPoint(existing.Center), point) < 0.2f) return true;

        // Allows 4, 6 or 8 patches for performance level 0, other and 2. Patches are appended in
        // order, so index 0 is always the oldest and is evicted first.
        int limit = _settings.PerformanceLevel == 0 ? 4 : _settings.PerformanceLevel == 2 ? 8 : 6;
        while (_patches.Count >= limit) Release(0);
        if (_pool.Count == 0) Release(0);
        var patch = _pool.Pop();
        patch.Surface = surface;
        patch.SurfaceId = surface.GetInstanceID();
        // The local position, direction and scale are stored so Tick can rebuild world values
        // after the surface moves.
        patch.Center = surface.transform.InverseTransformPoint(point);
        patch.Normal = surface.transform.InverseTransformDirection(normal);
        patch.Scale = surface.transform.lossyScale;
        patch.Radius = _settings.ImpactGlowRadius;
        patch.Lifetime = _settings.ImpactGlowLifetime;
        patch.Birth = now;
        _patches.Add(patch); _nextCapture = now + 0.075f; AcceptedHits++; return true;
    }

    /// <summary>
    /// The glow clears everything when disabled or given a non-finite time. Patches are trimmed
    /// again because the limit may shrink while settings change. The loop runs backwards so that
    /// Release(i) does not skip the next patch.
    /// </summary>
    public void Tick(float now, Il2CppSLZ.Marrow.RigManager local = null, IReadOnlyList<PlayerTarget> targets = null)
    {
        if (!Enabled || !float.IsFinite(now)) { Reset(); return; }
        var head = _head();
        if (head == null) { Reset(); return; }
        EnsureHooks();
        _questEvents?.Tick(now, head, Math.Min(30f, _settings.PlayerRange), local, targets);
        int limit = _settings.PerformanceLevel == 0 ? 4 : _settings.PerformanceLevel == 2 ? 8 : 6;
        while (_patches.Count > limit) Release(0);
        for (int i = _patches.Count - 1; i >= 0; i--)
        {
            // Fade is zeroed first, so a patch skipped for range, or one that throws, contributes
            // nothing to TintAmount.
            var patch = _patches[i]; patch.Fade = 0f;
            try
            {
                if (patch.Surface == null || !patch.Surface.enabled || !patch.Surface.gameObject.activeInHierarchy || now - patch.Birth >= patch.Lifetime) { Release(i); continue; }
                var t = patch.Surface.transform;
                // A patch is dropped once the surface's lossy scale no longer matches the captured
                // one.
                if (!EchoMeshSpace.SameScale(patch.Scale, t.lossyScale)) { Release(i); continue; }
                patch.WorldCenter = t.TransformPoint(patch.Center);
                patch.WorldNormal = t.TransformDirection(patch.Normal).normalized;
                // Out-of-range patches stay alive but keep Fade at 0 until the head comes back
                // within range.
                if (Vector3.Distance(head.position, patch.WorldCenter) > Math.Min(30f, _settings.PlayerRange)) continue;
                patch.Fade = ImpactGlowStyle.Alpha(0f, patch.Radius, now - patch.Birth, patch.Lifetime);
            }
            catch (Exception ex) { Release(i); Warn(now, ex); }
        }
    }

    /// <summary>
    /// Returns the strongest contribution among live patches with the same surface id. The
    /// squared-distance check skips the square root for points outside the radius. The falloff is
    /// smoothstep on q = 1 − d/R. For example, R = 0.5 and d = 0.25 give q = 0.5, so the result is
    /// 0.5²·(3 − 1)·Fade = 0.5·Fade.
    /// </summary>
    internal float TintAmount(int surfaceId, Vector3 position, Vector3 normal)
    {
        if (!Enabled || !PlayerTarget.Finite(position) || !PlayerTarget.Finite(normal)) return 0f;
        float alpha = 0f;
        foreach (var patch in _patches)
        {
            if (patch.SurfaceId != surfaceId || patch.Fade <= 0f) continue;
            float dx = position.x - patch.WorldCenter.x, dy = position.y - patch.WorldCenter.y, dz = position.z - patch.WorldCenter.z;
            float d2 = dx * dx + dy * dy + dz * dz;
            if (d2 >= patch.Radius * patch.Radius) continue;
            var n = patch.WorldNormal;
            float distance = MathF.Sqrt(d2);
            // SurfaceSample receives the distance, the radius, the offset along the patch normal,
            // and the dot product of the sample normal with the patch normal.
            if (!ImpactGlowStyle.SurfaceSample(distance, patch.Radius, dx * n.x + dy * n.y + dz * n.z, normal.x * n.x + normal.y * n.y + normal.z * n.z)) continue;
            float q = 1f - distance / patch.Radius;
            alpha = Math.Max(alpha, patch.Fade * q * q * (3f - 2f * q));
        }
        return alpha;
    }

    /// <summary>
    /// Lets through at most one warning per 10 seconds.
    /// </summary>
    private void Warn(float now, Exception ex)
    {
        if (now < _nextWarning) return;
        _nextWarning = now + 10f; _warning($"Impact surface glow: {ex.Message}");
    }
    /// <summary>
    /// Clears Surface so a pooled patch holds no collider reference. RemoveAt shifts the later
    /// patches down by one.
    /// </summary>
    private void Release(int index)
    {
        var patch = _patches[index];
        _patches.RemoveAt(index);
        patch.Surface = null;
        patch.Fade = 0f;
        _pool.Push(patch);
    }
    /// <summary>
    /// Releases from the end to avoid shifting, and clears the cooldown. Installed hooks stay in
    /// place.
    /// </summary>
    public void Reset()
    {
        while (_patches.Count > 0) Release(_patches.Count - 1);
        _nextCapture = 0f;
        _questEvents?.Reset();
    }
    /// <summary>
    /// Setting _disposed first makes Enabled false, so any postfix that still runs returns early.
    /// UnpatchSelf runs only if hooks were attempted.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        if (ReferenceEquals(_instance, this)) _instance = null;
        if (_hooksAttempted) _harmony.UnpatchSelf();
        Reset();
    }
}

/// <summary>
/// Holds one level heading, which defaults to (0, 1) until the first capture.
/// </summary>
internal sealed class LidarScanFrame
{
    internal bool Captured { get; private set; }
    internal float X { get; private set; }
    internal float Z { get; private set; } = 1f;

    /// <summary>
    /// Once a heading has been captured, the previous heading replaces the caller's fallback passed
    /// to ScanStyle.LevelHeading.
    /// </summary>
    internal void Capture(float facingX, float facingZ, float fallbackX = 0f, float fallbackZ = 1f)
    {
        (X, Z) = ScanStyle.LevelHeading(facingX, facingZ, Captured ? X : fallbackX, Captured ? Z : fallbackZ);
        Captured = true;
    }

    internal void Reset()
    {
        Captured = false;
        X = 0f;
        Z = 1f;
    }
}

internal static class LocatorMath
{
    /// <summary>
    /// Returns drawLimit/distance capped at 1, and returns 1 for any non-finite or non-positive
    /// input. For example, distance 40 with limit 10 gives 0.25, and distance 5 gives 1.
    /// </summary>
    public static float Projection(float distance, float drawLimit) =>
        !float.IsFinite(distance) || !float.IsFinite(drawLimit) || distance <= 0f || drawLimit <= 0f ? 1f : Math.Min(1f, drawLimit / distance);
}

internal sealed class LocomotionInput(Settings settings)
{
    private bool _initialized;
    private bool _wasGrounded;
    private Vector3 _lastPosition;
    private float _lastTime;
    private float _nextSample;
    private float _distance;
    private float _airborneSince;
    private float _fallSpeed;
    private Transform _lastSurface;
    private Vector3 _lastLocalPosition;
    private int _lastTracker;
    /// <summary>
    /// Reused buffer of 16 hits for the ground raycast.
    /// </summary>
    private readonly Il2CppStructArray<RaycastHit> _groundHits = new(16);
    /// <summary>
    /// Starts at negative infinity so the first footstep is not blocked by the step-spacing checks.
    /// </summary>
    private float _lastStep = float.NegativeInfinity;
    public string Status { get; private set; } = "Waiting for player";

    /// <summary>
    /// Samples every 50 ms. The tracker is the physics-rig feet when available, otherwise rigRoot,
    /// otherwise the head. With feet, the ground clearance is the foot ball radius clamped to
    /// 0.05–1.5. The ray starts 0.15 above the tracker and reaches clearance + 0.4. The head
    /// fallback casts 1.9 straight down from the head.
    /// </summary>
    public void Tick(float now, Transform head, Transform rigRoot, Action<EchoEvent> emit)
    {
        if (!settings.FootstepsEnabled || head == null) { Reset(); Status = settings.FootstepsEnabled ? "Waiting for player" : "Footsteps disabled"; return; }
        if (now < _nextSample) return;
        _nextSample = now + 0.05f;
        try
        {
            var rig = BoneLib.Player.PhysicsRig;
            Transform tracker = rigRoot != null ? rigRoot : head;
            float groundClearance = 0.2f;
            var feet = rig != null ? rig.feet : null; bool usedFeet = feet != null;
            if (usedFeet) { tracker = feet.transform; groundClearance = Mathf.Clamp(rig.footballRadius, 0.05f, 1.5f); }
            var position = tracker.position;
            var groundOrigin = position + Vector3.up * 0.15f;
            float groundLength = groundClearance + 0.4f;
            if (!usedFeet && rigRoot == null) { groundOrigin = head.position; groundLength = 1.9f; }
            var surfaceContact = TryGround(groundOrigin, groundLength, rigRoot, out var contact, out var surface);
            // With feet, grounded comes from rig support: footSupported above 0.05, not ungrounded
            // this frame, and not on a ladder. Without feet, it is the raycast result.
            bool grounded = !usedFeet ? surfaceContact : rig.footSupported > 0.05f && !rig.ungroundedThisFrame && rig.onLadder == 0;
            // Without a ground hit, the step point is placed one clearance below the tracker.
            if (!surfaceContact) { contact = position - Vector3.up * groundClearance; surface = null; }
            int trackerId = tracker.GetInstanceID();
            float dt = now - _lastTime;
            var delta = position - _lastPosition;
            // Re-baselines on the first sample, a tracker change, a gap that is non-positive or
            // over 0.5 s, or a jump over max(1.5, 14·dt). With dt = 0.05 the cap is 1.5 m, and
            // with dt = 0.2 it is 2.8 m.
            if (!_initialized || trackerId != _lastTracker || dt <= 0f || dt > 0.5f || delta.magnitude > Mathf.Max(1.5f, dt * 14f)) { BeginSample(now, position, trackerId, grounded, surface); return; }
            var horizontal = delta;
            // On the same surface as last time, motion is measured against the surface's moved
            // copy of the old position, so riding a platform is not counted as walking.
            if (surface != null && _lastSurface != null && surface == _lastSurface) horizontal = position - surface.TransformPoint(_lastLocalPosition);
            else if (usedFeet) horizontal -= rig.groundVelocity * dt;
            float verticalVelocity = delta.y / dt;
            // While airborne, this tracks when the fall started and the peak downward speed, and
            // it discards partial step distance.
            if (!grounded)
            {
                if (_wasGrounded) { _airborneSince = now; _fallSpeed = 0f; }
                _fallSpeed = Mathf.Max(_fallSpeed, -verticalVelocity);
                _distance = 0f; Status = "Airborne or climbing";
            }
            else
            {
                if (!_wasGrounded)
                {
                    // A landing sounds only after more than 0.15 s in the air with a peak fall
                    // above 0.8. Volume maps fall speeds 0.8–6.8 onto 0.4–1, so a fall of 3.8
                    // gives 0.7.
                    if (now - _airborneSince > 0.15f && _fallSpeed > 0.8f && now - _lastStep > 0.2f)
                    {
                        float volume = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01((_fallSpeed - 0.8f) / 6f));
                        emit(new EchoEvent(contact + Vector3.up * 0.05f, volume, EchoKind.Footstep, now));
                        _lastStep = now;
                    }
                    _fallSpeed = 0f; _distance = 0f;
                }
                horizontal.y = 0f;
                float movedDistance = horizontal.magnitude;
                float groundSpeed = movedDistance / dt;
                Status = "Tracking grounded footsteps";
                // Distance accrues only when the previous sample was also grounded and speed is in
                // [0.18, 12). The modulo keeps the overshoot for the next step. Volume maps speeds
                // 0–6 onto 0.3–0.85, so a speed of 3 gives 0.575.
                if (_wasGrounded && groundSpeed >= 0.18f && groundSpeed < 12f)
                {
                    _distance += movedDistance;
                    float stepDistance = Mathf.Clamp(settings.StepDistance, 0.25f, 2f);
                    if (_distance >= stepDistance && now - _lastStep >= 0.18f)
                    {
                        _distance %= stepDistance; _lastStep = now;
                        float volume = Mathf.Lerp(0.3f, 0.85f, Mathf.Clamp01(groundSpeed / 6f));
                        emit(new EchoEvent(contact + Vector3.up * 0.05f, volume, EchoKind.Footstep, now));
                    }
                }
                else if (groundSpeed < 0.18f) _distance = Mathf.Max(0f, _distance - dt * 0.6f);
            }
            _lastTime = now; _lastPosition = position; _wasGrounded = grounded; RememberSurface(surface, position);
        }
        catch (Exception ex) { Reset(); _nextSample = now + 0.5f; Status = "Player physics unavailable: " + ex.GetType().Name; }
    }

    /// <summary>
    /// Picks the nearest non-trigger hit whose normal has y ≥ 0.5 and that is not rigRoot or a
    /// child of it. With no hit, it returns false and leaves contact at the origin.
    /// </summary>
    private bool TryGround(Vector3 origin, float length, Transform rigRoot, out Vector3 contact, out Transform surface)
    {
        contact = origin;
        surface = null;
        int hits = Physics.RaycastNonAlloc(origin, Vector3.down, _groundHits, length, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        float nearest = float.PositiveInfinity;
        for (int i = 0; i < hits; i++)
        {
            var hit = _groundHits[i];
            if (hit.collider == null || hit.distance >= nearest || hit.normal.y < 0.5f) continue;
            var candidate = hit.collider.transform;
            if (rigRoot != null && (candidate == rigRoot || candidate.IsChildOf(rigRoot))) continue;
            contact = hit.point; surface = candidate; nearest = hit.distance;
        }
        return surface != null;
    }

    private void BeginSample(float now, Vector3 position, int trackerId, bool grounded, Transform surface)
    {
        _initialized = true; _lastPosition = position; _lastTracker = trackerId; _lastTime = now; _wasGrounded = grounded;
        _distance = 0f; _fallSpeed = 0f; _airborneSince = now; RememberSurface(surface, position);
    }

    /// <summary>
    /// The local position lets the next sample measure motion relative to this surface. A stale
    /// value is unused when surface is null, because the comparison requires _lastSurface.
    /// </summary>
    private void RememberSurface(Transform surface, Vector3 position)
    {
        _lastSurface = surface;
        if (surface != null) _lastLocalPosition = surface.InverseTransformPoint(position);
    }

    /// <summary>
    /// Clearing _initialized forces the next sample through BeginSample.
    /// </summary>
    public void Reset()
    {
        _initialized = false; _wasGrounded = false; _lastSurface = null; _distance = 0f; _fallSpeed = 0f; _lastStep = float.NegativeInfinity; _nextSample = 0f; Status = "Waiting for player";
    }
}

internal sealed class MarkerBatch : IDisposable
{
    /// <summary>
    /// Each entry is one quad of 4 vertices and 6 indices. Triangles fill a quad whose fourth
    /// vertex repeats the third.
    /// </summary>
    private const int Capacity = 4096;
    private readonly Action<string> _warning;
    private Material _material;
    private Mesh _mesh;
    private int _count;
    private float _retry;
    private readonly Il2CppStructArray<Vector3> _vertices = new(Capacity * 4);
    private readonly Il2CppStructArray<Color> _colors = new(Capacity * 4);
    private readonly Il2CppStructArray<int> _indices = new(Capacity * 6);
    private readonly DynamicMeshUpload _upload = new();
    private readonly bool _depthTest;
    /// <summary>
    /// Holds 13 points at 30° steps, and index 12 repeats index 0 so rings close.
    /// </summary>
    private static readonly float[] CircleX = new float[13], CircleY = new float[13];

    static MarkerBatch()
    {
        for (int i = 0; i <= 12; i++) { float angle = i * Mathf.PI / 6f; CircleX[i] = MathF.Cos(angle); CircleY[i] = MathF.Sin(angle); }
    }

    /// <summary>
    /// The index buffer is fixed: quad i becomes triangles (v, v+1, v+2) and (v, v+2, v+3).
    /// </summary>
    public MarkerBatch(Action<string> warning, bool depthTest = false)
    {
        _warning = warning;
        _depthTest = depthTest;
        var indices = _indices.AsSpan();
        for (int i = 0; i < Capacity; i++)
        {
            int v = i * 4, t = i * 6;
            indices[t] = v; indices[t + 1] = v + 1; indices[t + 2] = v + 2;
            indices[t + 3] = v; indices[t + 4] = v + 2; indices[t + 5] = v + 3;
        }
    }

    public bool Ready => _material != null && _mesh != null;

    /// <summary>
    /// Clears the batch every call. The material and mesh are created lazily, and _retry is set
    /// before the attempt, so failures retry at most every 10 s.
    /// </summary>
    public void Begin(float now)
    {
        _count = 0;
        if (Ready || now < _retry) return;
        _retry = now + 10;
        var shader = QuestShaderBundle.Find("Hidden/Internal-Colored");
        if (shader == null || !shader.isSupported) { _warning("Locator shader unavailable; retrying in 10 seconds."); return; }
        // Draws last with alpha blending, no depth writes and no culling. Depth testing applies
        // only when depthTest was requested.
        _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 5000 };
        _material.SetInt("_ZTest", _depthTest ? (int)CompareFunction.LessEqual : (int)CompareFunction.Always); _material.SetInt("_ZWrite", 0); _material.SetInt("_Cull", (int)CullMode.Off);
        _material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha); _material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        _material.SetColor("_Color", Color.white);
        _mesh = new Mesh { name = "Echolocation.LocatorBatch", hideFlags = HideFlags.HideAndDontSave };
        _mesh.MarkDynamic();
    }

    public void Line(Vector3 a, Vector3 b, float width, Color color, Vector3 eye)
        => TaperedLine(a, b, width, width, color, color, eye);

    /// <summary>
    /// The side vector is perpendicular to the line and to the view toward its midpoint, so the
    /// strip faces the eye. It is scaled by 0.5, so each width is the full width. When the view
    /// direction is parallel to the line, up and then right serve as fallbacks.
    /// </summary>
    public void TaperedLine(Vector3 a, Vector3 b, float startWidth, float endWidth, Color startColor, Color endColor, Vector3 eye)
    {
        if (_count >= Capacity || !PlayerTarget.Finite(a) || !PlayerTarget.Finite(b) || Math.Max(startColor.a, endColor.a) <= 0f) return;
        var direction = b - a;
        if (direction.sqrMagnitude < 1e-7f) return;
        var side = Vector3.Cross(direction, (a + b) * 0.5f - eye);
        if (side.sqrMagnitude < 1e-7f) side = Vector3.Cross(direction, Vector3.up);
        if (side.sqrMagnitude < 1e-7f) side = Vector3.Cross(direction, Vector3.right);
        side = side.normalized * 0.5f;
        var startOffset = side * startWidth; var endOffset = side * endWidth;
        int p = _count++ * 4;
        var vertices = _vertices.AsSpan(); var colors = _colors.AsSpan();
        vertices[p] = a - startOffset; vertices[p + 1] = a + startOffset;
        vertices[p + 2] = b + endOffset; vertices[p + 3] = b - endOffset;
        colors[p] = colors[p + 1] = startColor; colors[p + 2] = colors[p + 3] = endColor;
    }

    /// <summary>
    /// Draws 12 segments. The lengths of right and up set the radii, so unequal lengths give an
    /// ellipse.
    /// </summary>
    public void Ring(Vector3 center, Vector3 right, Vector3 up, float width, Color color, Vector3 eye)
    {
        var previous = center + right;
        for (int i = 1; i <= 12; i++)
        {
            var next = new Vector3(
                center.x + right.x * CircleX[i] + up.x * CircleY[i],
                center.y + right.y * CircleX[i] + up.y * CircleY[i],
                center.z + right.z * CircleX[i] + up.z * CircleY[i]);
            Line(previous, next, width, color, eye);
            previous = next;
        }
    }

    public void Triangle(Vector3 a, Vector3 b, Vector3 c, Color color) => Triangle(a, b, c, color, color, color);

    /// <summary>
    /// Unlike lines, triangles are kept even when fully transparent.
    /// </summary>
    public void Triangle(Vector3 a, Vector3 b, Vector3 c, Color ca, Color cb, Color cc)
    {
        if (_count >= Capacity || !PlayerTarget.Finite(a) || !PlayerTarget.Finite(b) || !PlayerTarget.Finite(c)) return;
        int p = _count++ * 4;
        var vertices = _vertices.AsSpan(); var colors = _colors.AsSpan();
        vertices[p] = a; vertices[p + 1] = b; vertices[p + 2] = c; vertices[p + 3] = c;
        colors[p] = ca; colors[p + 1] = cb; colors[p + 2] = colors[p + 3] = cc;
    }

    /// <summary>
    /// Uploads only the used vertices and indices, and draws them with an identity matrix, so all
    /// coordinates are in world space.
    /// </summary>
    public void Flush()
    {
        if (!Ready || _count == 0) return;
        _upload.Upload(_mesh, _vertices, _colors, null, _indices, _count * 4, _count * 6, true);
        Graphics.DrawMesh(_mesh, Matrix4x4.identity, _material, 0);
    }

    /// <summary>
    /// Clearing _retry lets the next Begin try creating resources immediately.
    /// </summary>
    public void Reset() { _count = 0; _retry = 0f; }

    public void Dispose()
    {
        _upload.Invalidate();
        if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
        if (_material != null) UnityEngine.Object.Destroy(_material);
        _mesh = null; _material = null;
    }
}
