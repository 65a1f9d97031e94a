/*
 * Probes colliders near the player for dynamic targets that the Radar wave currently crosses,
 * using a share of the frame's ray budget. An overlap sphere refreshes the candidate list once
 * 0.35 s have passed since the last refresh, or right after Reset. Each Tick walks that list from
 * a cursor that persists between calls, skipping colliders that are disabled, inactive, triggers,
 * local, not targets, or not touched by any ring. Each survivor gets one line-of-sight ray, and
 * the nearest hit is reported as in-wave when it is itself a target touching the wave.
 */
using System;
using System.Diagnostics;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Echolocation;

/// Finds candidate colliders around the player at a throttled rate and probes
/// them round-robin with a bounded number of line-of-sight rays per frame.
internal sealed class RadarTargets
{
    private readonly Il2CppReferenceArray<Collider> _candidates = new(256);
    private readonly Il2CppStructArray<RaycastHit> _hits = new(16);
    private readonly Func<Collider, bool> _isLocal;
    private readonly Func<Collider, bool> _isTarget;
    private readonly Action<RaycastHit, float, bool, bool> _onReturn;
    private int _count, _cursor, _sample;
    private float _nextDiscovery;

    internal RadarTargets(Func<Collider, bool> isLocal,
        Func<Collider, bool> isTarget, Action<RaycastHit, float, bool, bool> onReturn)
    {
        _isLocal = isLocal; _isTarget = isTarget; _onReturn = onReturn;
    }

    /// Returns the number of physics queries spent from the caller's ray budget.
    internal int Tick(float now, Vector3 eye, Vector3 waveOrigin,
        RadarWave wave, float range, int rayLimit, long deadline)
    {
        int spent = 0;
        if (rayLimit <= 0 || !float.IsFinite(now) ||
            Stopwatch.GetTimestamp() >= deadline) return 0;
        if (now >= _nextDiscovery)
        {
            // A point at horizontal distance range and height range lies about 1.414·range away,
            // which this sphere still covers, plus the half band.
            _count = Physics.OverlapSphereNonAlloc(eye,
                range * 1.42f + RadarWave.HalfBand, _candidates,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            _count = Math.Min(_count, _candidates.Length);
            _nextDiscovery = now + 0.35f;
            // The overlap query counts as one query against the caller's budget.
            spent++;
        }
        int checks = 0;
        // At most 32 candidates, or the list size if smaller, are examined per call, whether or
        // not they pass the filters.
        while (_count > 0 && checks++ < Math.Min(_count, 32) &&
               spent < rayLimit && Stopwatch.GetTimestamp() < deadline)
        {
            // The cursor wraps to the start, including when a fresh discovery shrank the list.
            if (_cursor >= _count) _cursor = 0;
            var collider = _candidates[_cursor++];
            if (collider == null || !collider.enabled ||
                !collider.gameObject.activeInHierarchy || collider.isTrigger ||
                _isLocal(collider) || !_isTarget(collider)) continue;
            var bounds = collider.bounds;
            if (!Touches(wave, waveOrigin, bounds, range)) continue;
            var offset = Vector3.zero;
            // _sample cycles 0–6 across all probes. 0 aims at the bounds center, and 1–6 aim 60%
            // of the extent along ±x, ±y and ±z, so later probes aim at different parts.
            int point = _sample++ % 7;
            switch (point)
            {
                case 1: offset.x = bounds.extents.x * .6f; break;
                case 2: offset.x = -bounds.extents.x * .6f; break;
                case 3: offset.y = bounds.extents.y * .6f; break;
                case 4: offset.y = -bounds.extents.y * .6f; break;
                case 5: offset.z = bounds.extents.z * .6f; break;
                case 6: offset.z = -bounds.extents.z * .6f; break;
            }
            var direction = bounds.center + offset - eye;
            float distance = direction.magnitude;
            if (!PlayerTarget.Finite(direction) || distance < .01f) continue;
            // The ray runs 0.05 past the aim point so the target's own surface there is still
            // reached.
            int found = Physics.RaycastNonAlloc(eye, direction * (1f / distance),
                _hits, distance + .05f, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            spent++;
            if (found >= _hits.Length) continue;
            bool foundAny = false; float nearest = distance + .05f; var hit = default(RaycastHit);
            for (int i = 0; i < found; i++)
            {
                var candidate = _hits[i];
                if (candidate.collider == null) continue;
                var distanceValue = candidate.distance;
                if (!float.IsFinite(distanceValue) || distanceValue < 0f ||
                    distanceValue > nearest) continue;
                if (!PlayerTarget.Finite(candidate.point) || _isLocal(candidate.collider)) continue;
                foundAny = true;
                nearest = distanceValue; hit = candidate;
            }
            // The nearest hit may be an occluder rather than the probed collider; it is reported
            // only if it is also a target that touches the wave.
            if (foundAny && _isTarget(hit.collider) &&
                Touches(wave, waveOrigin, hit.collider.bounds, range))
                _onReturn(hit, now, false, true);
        }
        return spent;
    }

    internal static bool Touches(RadarWave wave, Vector3 origin, Bounds bounds, float range)
    {
        var local = bounds.center - origin;
        var extents = bounds.extents;
        return wave.Intersects(local.x, local.y, local.z,
            extents.x, extents.y, extents.z, range);
    }

    internal void Reset()
    {
        // Clearing the slots drops references to old colliders, and a zero discovery time makes
        // the next Tick rediscover at once.
        for (int i = 0; i < _candidates.Length; i++) _candidates[i] = null;
        _count = _cursor = _sample = 0;
        _nextDiscovery = 0;
    }
}
