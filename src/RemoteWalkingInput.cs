/*
 * Infers remote players' footsteps from their physics rigs when their footstep audio has not been
 * heard. Each Tick, at most once every 0.05 s, it syncs per-player State keyed by root instance
 * ID. It then visits players round-robin and ray-casts below the feet of up to eight whose rigs
 * pass the checks. Pelvis and foot motion are measured relative to the supporting surface, and
 * accumulated pelvis travel feeds a RemoteWalkDetector. A detected step also needs enough foot
 * movement. It is emitted at the ground contact only when RemoteFootstepInput has not heard that
 * player recently.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Echolocation;

/// <summary>Bounded locomotion observer for remote player rigs.</summary>
internal sealed class RemoteWalkingInput
{
    private readonly Settings _settings;
    private readonly RemoteFootstepInput _audio;
    private readonly Action<PlayerTarget, EchoEvent> _observe;
    private readonly Action<string> _warning;
    /// <summary>
    /// Keyed by root instance ID; entries are dropped when a root no longer appears among the
    /// targets.
    /// </summary>
    private readonly Dictionary<int, State> _states = [];
    private readonly HashSet<int> _seen = [];
    private readonly List<int> _removed = [];
    /// <summary>
    /// Holds up to 16 hits; TryGround treats a full buffer as no ground.
    /// </summary>
    private readonly Il2CppStructArray<RaycastHit> _hits = new(16);
    /// <summary>
    /// Indexes the targets list itself, not the state dictionary.
    /// </summary>
    private int _cursor;
    /// <summary>
    /// Counts confirmed steps since Reset, including those suppressed because audio was heard.
    /// </summary>
    private int _steps;
    private float _nextTick;
    private float _lastTick;
    private float _nextWarning;
    internal string Status { get; private set; } = "Remote walking waiting for players";

    internal RemoteWalkingInput(Settings settings, RemoteFootstepInput audio, Action<PlayerTarget, EchoEvent> observe, Action<string> warning)
    {
        _settings = settings;
        _audio = audio;
        _observe = observe;
        _warning = warning;
    }

    internal void Tick(float now, Vector3 head, Transform localRoot, IReadOnlyList<PlayerTarget> targets, Action<EchoEvent> emit)
    {
        if (!_settings.FootstepsEnabled || !_settings.RemoteWalkingDetection || !float.IsFinite(now) || now < 0f || !PlayerTarget.Finite(head))
        {
            Reset();
            Status = "Remote walking disabled or tracking unavailable";
            return;
        }
        if (now < _lastTick)
            Reset();
        if (now < _nextTick)
            return;

        _lastTick = now;
        _nextTick = now + 0.05f;
        _seen.Clear();
        int total = Math.Min(32, targets.Count);
        for (int index = 0; index < total; index++)
        {
            PlayerTarget player = targets[index];
            if (player.Root == null)
                continue;
            int id = player.Root.GetInstanceID();
            _seen.Add(id);
            // A different target object under the same root ID gets fresh state, which discards
            // detector progress.
            if (!_states.TryGetValue(id, out State state) || !ReferenceEquals(state.Target, player))
                _states[id] = new State { Target = player };
        }
        _removed.Clear();
        foreach (int id in _states.Keys)
        {
            if (!_seen.Contains(id))
                _removed.Add(id);
        }
        foreach (int id in _removed)
            _states.Remove(id);

        int ready = 0;
        int grounded = 0;
        int missing = 0;
        int attempts = 0;
        // Visits each of up to 32 players at most once. It stops after eight reach the ground
        // probe; players rejected earlier do not count.
        while (attempts++ < total && ready < 8)
        {
            if (_cursor >= total)
                _cursor = 0;
            PlayerTarget target = targets[_cursor++];
            if (target.Root == null || !_states.TryGetValue(target.Root.GetInstanceID(), out State state))
                continue;
            try
            {
                PhysicsRig physics = target.Physics;
                Transform pelvis = physics != null ? physics.m_pelvis : null;
                Transform feet = physics != null && physics.feet != null ? physics.feet.transform : null;
                // The rig must be alive and match its rig manager, with the physics rig, pelvis
                // and feet under the player's root and the pelvis and feet active.
                if (!target.Alive || physics == null || pelvis == null || feet == null ||
                    target.Rig == null || target.Rig.physicsRig != physics || !Under(physics.transform, target.Root) ||
                    !Under(pelvis, target.Root) || !Under(feet, target.Root) || !pelvis.gameObject.activeInHierarchy ||
                    !feet.gameObject.activeInHierarchy)
                {
                    state.ClearTracking();
                    missing++;
                    continue;
                }

                Vector3 position = pelvis.position;
                Vector3 footPosition = feet.position;
                float radius = physics.footballRadius;
                float distance = Vector3.Distance(position, head);
                if (!PlayerTarget.Finite(position) || !PlayerTarget.Finite(footPosition) || !float.IsFinite(radius) || radius <= 0f ||
                    !float.IsFinite(distance) || distance > _settings.WorldRange)
                {
                    state.ClearTracking();
                    continue;
                }
                radius = Math.Clamp(radius, 0.025f, 5f);
                float source = Vector3.Distance(target.HeadPosition, position);
                // With radius 0.1 and the head 0.6 from the pelvis, feet may be up to 1.8 away.
                // Feet above the pelvis, a ladder or a seat also stop tracking.
                float tolerance = Math.Max(radius * 6f, source * 3f);
                if (!float.IsFinite(source) || Vector3.Distance(position, footPosition) > tolerance ||
                    footPosition.y > position.y + radius || physics.onLadder != 0 ||
                    target.Rig == null || target.Rig.activeSeat != null)
                {
                    state.ClearTracking();
                    continue;
                }

                ready++;
                // The ray starts slightly above the feet. With radius 0.1 it starts 0.06 up and
                // reaches 0.28 down.
                float origin = Math.Clamp(radius * 0.25f, 0.06f, 0.2f);
                if (!TryGround(footPosition + (Vector3.up * origin), radius + origin + 0.12f,
                    target.Root, localRoot, out Vector3 contact, out Transform surface, out int supportId))
                {
                    state.ClearTracking();
                    continue;
                }
                grounded++;

                // A changed pelvis, feet or support becomes a new baseline, and no travel is added
                // for this sample.
                if (state.Pelvis != pelvis || state.Feet != feet || state.SupportId != supportId || state.Surface != surface)
                {
                    state.ClearTracking();
                    state.Pelvis = pelvis;
                    state.Feet = feet;
                    state.Surface = surface;
                    state.SupportId = supportId;
                    state.LastFootMotion = now;
                }
                else
                {
                    // The previous point is re-projected through the surface's current transform,
                    // so motion of the support since the last sample is not counted. With no
                    // surface, PreviousLocal holds world coordinates.
                    state.Travel += position - (surface != null ? surface.TransformPoint(state.PreviousLocal) : state.PreviousLocal);
                    Vector3 footTravel = footPosition - (surface != null ? surface.TransformPoint(state.PreviousFootLocal) : state.PreviousFootLocal);
                    state.FootTravel += footTravel;
                    Vector3 footPlanar = footTravel;
                    footPlanar.y = 0f;
                    // Planar foot movement of at least 0.1 per elapsed second counts as motion.
                    // After more than 0.22 s without it, StepFoot catches up, so small movement
                    // while standing is not credited to the next step.
                    if (footPlanar.magnitude >= Math.Max(0f, now - state.LastSample) * 0.1f)
                        state.LastFootMotion = now;
                    else if (now - state.LastFootMotion > 0.22f)
                        state.StepFoot = state.FootTravel;
                }
                state.LastSample = now;
                state.PreviousLocal = surface != null ? surface.InverseTransformPoint(position) : position;
                state.PreviousFootLocal = surface != null ? surface.InverseTransformPoint(footPosition) : footPosition;
                // The detector sees accumulated travel as coordinates, so its distances are travel
                // relative to the support, and a support change restarts it.
                if (!state.Detector.TryStep(now, state.Travel.x, state.Travel.y, state.Travel.z, true,
                    supportId, _settings.StepDistance, out float strength))
                    continue;

                Vector3 footSource = state.FootTravel - state.StepFoot;
                footSource.y = 0f;
                // The foot must have moved at least a quarter of StepDistance, clamped to
                // 0.05–0.1, and steps stay 0.18 s apart.
                if (!PlayerTarget.Finite(footSource) || footSource.magnitude < Math.Clamp(_settings.StepDistance * 0.25f, 0.05f, 0.1f) ||
                    (now >= state.LastStep && now - state.LastStep < 0.18f))
                    continue;
                // Baselines and the step count advance before the audio check, so a step that was
                // heard is not credited again later.
                state.StepFoot = state.FootTravel;
                state.LastStep = now;
                _steps++;
                if (_audio.RecentlyAudible(target, now))
                    continue;
                // Placed just above the contact point and tagged with the player's Fusion ID.
                EchoEvent evidence = new(contact + (Vector3.up * 0.05f), strength, EchoKind.World, now, target.FusionPlayerId);
                _observe(target, evidence);
                emit(evidence);
            }
            catch (Exception exception)
            {
                state.ClearTracking();
                if (now >= _nextWarning)
                {
                    _nextWarning = now + 10f;
                    _warning("Remote walking tracking unavailable: " + exception.GetBaseException().Message);
                }
            }
        }
        Status = $"Remote walking: {total} players; {ready}/8 ground probes; {grounded} grounded; {missing} missing rigs; {_steps} steps";
    }

    /// <summary>
    /// Keeps the nearest hit that is not on the owner's rig, the local rig or any RigManager
    /// hierarchy. A hit whose normal has y of at least 0.5 sets the support: the attached
    /// rigidbody, else a non-static collider's transform, else int.MinValue with no surface. If the
    /// nearest eligible hit is steeper, supportId stays 0 and the result is false.
    /// </summary>
    private bool TryGround(Vector3 origin, float length, Transform owner, Transform localRoot,
        out Vector3 contact, out Transform surface, out int supportId)
    {
        contact = origin;
        surface = null;
        supportId = 0;
        int count = Physics.RaycastNonAlloc(origin, Vector3.down, _hits, length,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        // A full buffer may have left hits out, so it is rejected.
        if (count >= _hits.Length)
            return false;
        float best = float.PositiveInfinity;
        for (int r = 0; r < count; r++)
        {
            RaycastHit hit = _hits[r];
            if (hit.collider == null || !float.IsFinite(hit.distance) || hit.distance < 0f || hit.distance > length ||
                !PlayerTarget.Finite(hit.point) || !PlayerTarget.Finite(hit.normal) || hit.distance >= best)
                continue;
            Transform transform = hit.collider.transform;
            if (Under(transform, owner) || (localRoot != null && Under(transform, localRoot)) ||
                transform.GetComponentInParent<RigManager>() != null)
                continue;
            best = hit.distance;
            contact = hit.point;
            surface = null;
            supportId = 0;
            if (hit.normal.y >= 0.5f)
            {
                Rigidbody body = hit.collider.attachedRigidbody;
                if (body != null)
                    surface = body.transform;
                else if (!hit.collider.gameObject.isStatic)
                    surface = transform;
                supportId = surface != null ? surface.GetInstanceID() : int.MinValue;
            }
        }
        return supportId != 0;
    }

    private static bool Under(Transform transform, Transform root) =>
        transform == root || transform.IsChildOf(root);

    internal void Reset()
    {
        _states.Clear();
        _seen.Clear();
        _removed.Clear();
        _cursor = _steps = 0;
        _nextTick = _lastTick = 0f;
        Status = "Remote walking waiting for players";
    }

    private sealed class State
    {
        internal PlayerTarget Target;
        internal Transform Pelvis;
        internal Transform Feet;
        internal Transform Surface;
        internal Vector3 PreviousLocal;
        internal Vector3 PreviousFootLocal;
        internal Vector3 Travel;
        internal Vector3 FootTravel;
        internal Vector3 StepFoot;
        internal int SupportId;
        internal float LastFootMotion;
        internal float LastSample;
        internal readonly RemoteWalkDetector Detector = new();
        internal float LastStep = float.NegativeInfinity;

        /// <summary>
        /// Keeps Target, LastFootMotion, LastSample and LastStep, so step spacing still holds after
        /// tracking is cleared.
        /// </summary>
        internal void ClearTracking()
        {
            Detector.Reset();
            Pelvis = Feet = Surface = null;
            SupportId = 0;
            PreviousLocal = PreviousFootLocal = Travel = FootTravel = StepFoot = default;
        }
    }
}
