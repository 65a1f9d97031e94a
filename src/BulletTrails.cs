/*
 * Turns gun shots into timed trail segments and draws the recent ones each frame as glowing
 * tapered lines through a MarkerBatch. RecordShot raycasts from the gun's fire point to find where
 * the trail ends, and limits shots by a per-frame budget and by distance from the head. It stores
 * the accepted ones in a TimedHistory built with 128 slots. Tick draws up to TracerLimit of the
 * newest between Begin and Flush, using TracerStyle for fade, trail extent and impact. Endpoints
 * are scaled about the head to stay within a share of the far clip plane.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Echolocation;

internal sealed class BulletTrails : IDisposable
{
    private readonly Settings _settings;
    private readonly MarkerBatch _batch;
    private readonly TimedHistory<Shot> _shots = new TimedHistory<Shot>(128);
    /// <summary>
    /// Reused hit buffer; a shot whose raycast fills it is dropped.
    /// </summary>
    private readonly Il2CppStructArray<RaycastHit> _hits = new Il2CppStructArray<RaycastHit>(64);
    private int _frame = -1;
    private int _frameShots;
    public int AcceptedShots { get; private set; }
    public BulletTrails(Settings settings, Action<string> warning)
    { _settings = settings; _batch = new MarkerBatch(warning, false); }

    public void RecordShot(Il2CppSLZ.Marrow.Gun gun, float now, Transform head, Transform? localRoot)
    {
        if (!_settings.BulletTrails || gun == null || gun.firePointTransform == null) return;
        // The counter resets whenever the frame changes; the initial _frame of -1 makes the first
        // shot start a fresh count.
        if (_frame != Time.frameCount) { _frame = Time.frameCount; _frameShots = 0; }
        // The post-increment counts rejected shots too. With PlayerRayBudget 4, the first 8 calls
        // in a frame pass and later ones in that frame return here.
        if (_frameShots++ >= _settings.PlayerRayBudget * 2) return;
        var tip = gun.firePointTransform;
        var start = tip.position;
        var direction = tip.forward;
        // Rejects non-finite positions or directions and directions shorter than 0.1 before
        // normalizing.
        if (!PlayerTarget.Finite(start) || !PlayerTarget.Finite(direction) || direction.sqrMagnitude < .01f) return;
        direction = direction.normalized;
        if (Vector3.Distance(head.position, start) > _settings.PlayerRange) return;
        float distance = _settings.TracerRange;
        // Within 2 m of the head, hits on the localRoot hierarchy are ignored so the shooter's own
        // body does not cut the trail short.
        bool nearShooter = Vector3.Distance(head.position, start) < 2f;
        int count = Physics.RaycastNonAlloc(start, direction, _hits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        bool hit = false;
        for (int i = 0; i < count; i++)
        {
            var candidate = _hits[i];
            if (candidate.collider == null || candidate.distance <= .01f || candidate.distance >= distance) continue;
            var candidateTransform = candidate.collider.transform;
            if (candidateTransform == gun.transform || candidateTransform.IsChildOf(gun.transform)) continue;
            if (nearShooter && localRoot != null && (candidateTransform == localRoot || candidateTransform.IsChildOf(localRoot))) continue;
            // Results are not sorted; each accepted candidate is nearer than the last, so the
            // nearest valid hit sets the distance.
            distance = candidate.distance; hit = true;
        }
        // A full buffer means some hits were not reported, so the shot is dropped rather than
        // drawn with a possibly wrong length.
        if (count >= _hits.Length) return;
        // With no valid hit, the trail runs the full TracerRange. Lifetime is captured here, so
        // later changes to TracerLifetime affect only new shots.
        _shots.Add(new Shot { Start = start, End = start + direction * distance, Birth = now, Lifetime = _settings.TracerLifetime,
            Distance = distance, Hit = hit }, now, _settings.TracerLifetime);
        AcceptedShots++;
    }

    public void Tick(float now, Transform head)
    {
        // Turning trails off clears the history, so stale shots do not reappear when they are
        // turned back on.
        if (!_settings.BulletTrails) { _shots.Clear(); return; }
        _batch.Begin(now);
        var origin = head.position; var right = head.right; var up = head.up;
        var camera = Camera.main;
        // Example: far 1000 gives 750, clamped to 200; far 0.5 gives 0.375, raised to 1. Without a
        // main camera the limit is 200.
        float safeFar = camera != null ? Mathf.Clamp(camera.farClipPlane * .75f, 1f, 200f) : 200f;
        for (int order = 0; order < Math.Min(_shots.Count, _settings.TracerLimit); order++)
        {
            if (!_shots.TryGetNewest(order, now, out var shot, out _)) continue;
            var style = TracerStyle.At(now - shot.Birth, shot.Distance, shot.Lifetime);
            if (style.Alpha <= .001f) continue;
            float length = Vector3.Distance(origin, (shot.Start + shot.End) * .5f);
            // Both endpoints are scaled about the head by the same factor, which is computed from
            // the farther endpoint, so the trail keeps its direction as seen from the head.
            float projection = LocatorMath.Projection(Math.Max(Vector3.Distance(origin, shot.Start), Vector3.Distance(origin, shot.End)), safeFar);
            var safeStart = origin + (shot.Start - origin) * projection;
            var safeEnd = origin + (shot.End - origin) * projection;
            var tail = Vector3.Lerp(safeStart, safeEnd, style.TailStart);
            var bullet = Vector3.Lerp(safeStart, safeEnd, style.HeadEnd);
            // Width grows with the distance from the head to the trail's midpoint; the 0.018 floor
            // gives way beyond about 32.7 m, for example 0.055 at 100 m. The projection factor
            // then scales the width with the segment.
            float fade = Math.Max(.018f, length * .00055f) * projection;
            // Drawn in two passes: a wide, faint blue glow, then a narrow, bright core over the
            // same span.
            _batch.TaperedLine(bullet, tail, fade * .2f, fade * 3f, new Color(.1f, .4f, 1f, 0), new Color(.15f, .8f, 1f, style.Alpha * .32f), origin);
            _batch.TaperedLine(bullet, tail, fade * .08f, fade, new Color(.3f, .65f, 1f, style.Alpha * .08f), new Color(.9f, .98f, 1f, style.Alpha), origin);
            // The cross-shaped spark at the tail follows Impact once the tail has reached the end
            // of a trail that hit something, and otherwise follows Alpha.
            float spark = shot.Hit && style.TailStart >= 1 ? style.Impact : style.Alpha;
            if (spark > .02f) { _batch.Line(tail - right * fade * 2, tail + right * fade * 2, fade * .45f, new Color(1f, .97f, .8f, spark * .8f), origin);
                _batch.Line(tail - up * fade * 2, tail + up * fade * 2, fade * .45f, new Color(1f, .97f, .8f, spark * .8f), origin); }
            if (shot.Hit && style.Impact > .02f)
            {
                // The ring widens as Impact fades: Impact 1 gives 2×fade, and Impact 0.2 gives
                // 6×fade.
                float width = fade * (2 + (1 - style.Impact) * 5);
                _batch.Ring(safeEnd, right * width, up * width, fade * .4f, new Color(1, .65f, .2f, style.Impact * .5f), origin);
            }
        }
        _batch.Flush();
    }

    public void Reset() { _shots.Clear(); _batch.Reset(); _frame = -1; _frameShots = 0; AcceptedShots = 0; }
    public void Dispose() { Reset(); _batch.Dispose(); }
    private struct Shot { public Vector3 Start, End; public float Birth, Lifetime, Distance; public bool Hit; }
}
