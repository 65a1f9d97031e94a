/*
 * Casts the Radar sweep as a batch of ray pairs spread over the three wave rings, carrying the
 * batch across frames through the _next cursor. Each sample has a downward floor ray, whose hit is
 * held until the batch ends, and an aimed ray, whose hit reaches the return callback at once. When
 * a batch finishes, its origin, range and wave are copied into the draw fields used by Contains,
 * SurfaceOpacity and target probing, and the stored floor hits are published. Reset, or a change
 * of range or direction, restarts the batch from its first ray.
 */
using System;
using System.Diagnostics;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Echolocation;

/// Radar sweep of three concentric rings: floor rays and rays in every
/// direction, cast under a bounded per-frame ray budget. A completed batch
/// publishes all of its floor returns together.
internal sealed class RadarScanner : IDisposable
{
    private readonly Settings _settings;
    private readonly RadarTargets _targets;
    private readonly Func<Collider, bool> _isLocal;
    private readonly Action<RaycastHit, float, bool, bool> _onReturn;
    private readonly Action<float>? _publishWave;
    /// <summary>
    /// 576 is three rings at 192, the largest per-ring count RadarPattern.Samples can return;
    /// entries are indexed by sample across all rings.
    /// </summary>
    private readonly RaycastHit[] _floorHits = new RaycastHit[576];
    private readonly Il2CppStructArray<RaycastHit> _hits = new(16);
    private readonly int[] _counts = new int[RadarWave.Rings];
    /// <summary>
    /// _offsets[r] is ring r's first sample and _offsets[3] is the total, so ring r owns samples
    /// _offsets[r] to _offsets[r+1]-1.
    /// </summary>
    private readonly int[] _offsets = new int[4];
    private readonly bool[] _floorFound = new bool[576];
    private readonly RadarWave _wave = new();
    /// <summary>
    /// _wave moves with the batch being cast, while _drawWave keeps the wave of the last completed
    /// batch.
    /// </summary>
    private readonly RadarWave _drawWave = new();
    private Vector3 _origin, _drawOrigin;
    private int _next, _drawSegments, _pass;
    private float _completed = float.NegativeInfinity;
    private float _batchSeconds;
    private float _range, _drawRange, _started;

    internal RadarScanner(Settings settings, Func<Collider, bool> isLocal,
        Action<RaycastHit, float, bool, bool> onReturn,
        Action<float>? publishWave = null,
        Func<Collider, bool>? isTarget = null)
    {
        _settings = settings;
        _isLocal = isLocal;
        _onReturn = onReturn;
        _publishWave = publishWave;
        // Without a predicate, only colliders classified as NPCs or dynamic objects are probed as
        // targets.
        var target = isTarget ?? (static collider =>
        {
            var kind = RadarTargetClassifier.Classify(collider, false);
            return kind == RadarTargetKind.Npc || kind == RadarTargetKind.Object;
        });
        _targets = new RadarTargets(isLocal, target, onReturn);
    }

    internal bool Contains(float now, Vector3 position)
    {
        var local = position - _drawOrigin;
        // Only answers true for 0.2 s after a batch completes, and only for positions on a ring of
        // that batch's wave.
        return float.IsFinite(now) &&
               now >= _completed && now - _completed <= 0.2f &&
               _drawSegments > 0 &&
               _drawWave.Contains(local.x, local.y, local.z, _drawRange);
    }

    /// <summary>
    /// Advance moves the phase at most HalfBand per batch, so crossing one band takes at least
    /// range/3/0.35 batches. The interval therefore never drops below that many measured batch
    /// durations.
    /// </summary>
    internal float WaveInterval =>
	        Math.Max(RadarWave.Interval(_settings.RadarRange, _settings.RadarDuration),
            _settings.RadarRange / 3f / 0.35f * _batchSeconds);
    internal float SurfaceLifetime(bool scenery) =>
        Math.Max(0.2f, WaveInterval * (scenery ? 1.5f : 0.98f));

    internal float SurfaceOpacity(Vector3 position, bool scenery)
    {
        if (_drawSegments == 0 || !PlayerTarget.Finite(position)) return 0f;
        var local = position - _drawOrigin;
        float horizontal = MathF.Sqrt(local.x * local.x + local.z * local.z);
        if (horizontal > _drawRange + RadarWave.HalfBand ||
            Math.Abs(local.y) > _drawRange + RadarWave.HalfBand) return 0f;
        // Non-scenery inside the bounds is fully opaque; only scenery fades with its distance
        // behind the nearest ring.
        if (!scenery) return 1f;
        float behind = _drawWave.Behind(horizontal, _drawRange);
        return RadarFade.Gradient(behind, _drawRange / 3f,
            _settings.RadarTrailPercent / 100f, scenery);
    }

    /// Casts at most the frame's ray budget before the shared frame deadline.
    internal void Tick(float now, Transform head, Transform localRoot)
    {
        if (!_settings.Enabled || _settings.Mode != ScanMode.Radar) { Reset(); return; }
        var eye = head.position;
        if (!PlayerTarget.Finite(eye)) return;
        // Ring counts and offsets were computed for the old settings, so changing range or
        // direction mid-batch discards the whole batch.
        if (_range != _settings.RadarRange ||
            _wave.Direction != _settings.RadarDirection) { Reset(); _range = _settings.RadarRange; _wave.Direction = _settings.RadarDirection; }
        if (_next == 0)
		        {
		            // Elapsed time runs from the previous batch's start; before any batch has
		            // completed it is 0, so the first batch leaves the wave where it is.
		            float elapsed = float.IsFinite(_completed) ? now - _started : 0f;
            if (_range != _settings.RadarRange) _wave.Reset();
            _range = _settings.RadarRange;
            _wave.Advance(elapsed, _range, _settings.RadarDuration);
            _offsets[0] = 0;
            for (int ring = 0; ring < RadarWave.Rings; ring++)
            {
                _counts[ring] = RadarPattern.Samples(_wave.Radius(ring, _range),
                    _settings.RadarSpacing, _settings.PerformanceLevel);
                _offsets[ring + 1] = _offsets[ring] + _counts[ring];
            }
            _origin = eye; _started = now;
        }
        int rayLimit = PulseWorkBudget.RayLimit(_settings.PerformanceLevel,
            _settings.RaysPerFrame, Time.unscaledDeltaTime);
        var deadline = Stopwatch.GetTimestamp() + (long)(
            Stopwatch.Frequency * PulseWorkBudget.Milliseconds(
                _settings.PerformanceLevel) / 1000d);
	        // Target probes run only once a batch has been drawn, and they spend from the same ray
	        // budget before the sweep does: 3, 5 or 7 rays by performance level.
	        if (_drawSegments > 0)
	            rayLimit -= _targets.Tick(now, eye, _drawOrigin, _drawWave,
	                _drawRange, Math.Min(rayLimit, _settings.PerformanceLevel == 0 ? 3 :
	                _settings.PerformanceLevel == 2 ? 7 : 5), deadline);
        // Two rays per sample: even _next values are floor rays, odd ones are aimed rays.
        int total = _offsets[3] * 2;
        while (_next < total && rayLimit-- > 0 &&
               Stopwatch.GetTimestamp() < deadline)
        {
            int sample = _next / 2;
            // Example: offsets 0,40,100,180 place sample 70 in ring 1 as its 30th sample.
            int ring = sample < _offsets[1] ? 0 : sample < _offsets[2] ? 1 : 2;
            int ringSample = sample - _offsets[ring];
            bool floor = (_next++ & 1) == 0;
            float radius = _wave.Radius(ring, _range);
		            float angle = floor
                ? RadarPattern.FloorAngle(ringSample, _counts[ring], ring, _pass)
                : RadarPattern.Angle(ringSample, _counts[ring], ring);
		            float floorRadius = RadarPattern.FloorRadius(radius,
                ringSample, _pass, _range, _wave.Direction);
            float cos = MathF.Cos(angle), sin = MathF.Sin(angle);
            float pitch = RadarPattern.Pitch(ringSample, _pass, radius);
            // A floor ray starts 2 units above the eye at the scattered floor radius and runs 6
            // down, so it finds surfaces from 2 above to 4 below eye height.
            var origin = floor ? _origin + new Vector3(cos * floorRadius, 2f, sin * floorRadius) : _origin;
            var direction = floor ? Vector3.down : new Vector3(cos * MathF.Cos(pitch),
                MathF.Sin(pitch), sin * MathF.Cos(pitch));
            // The ray reaches range+0.35 horizontally or vertically, whichever the pitch meets
            // first: pitch 0 gives range+0.35, and pitch 45° gives (range+0.35)/0.707.
            float distance = floor ? 6f :
                (_range + RadarWave.HalfBand) /
                Math.Max(MathF.Cos(pitch), MathF.Abs(MathF.Sin(pitch)));
            int found = Physics.RaycastNonAlloc(origin, direction, _hits,
                distance, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            bool hitAny = false; float nearest = distance; RaycastHit hit = default;
            // RaycastNonAlloc does not sort its results, so a full 16-slot buffer may leave out
            // closer hits; such a ray is treated as hitting nothing.
            if (found < _hits.Length)
                for (int i = 0; i < found; i++)
                {
                    var candidate = _hits[i];
                    if (candidate.collider == null) continue;
                    var distanceValue = candidate.distance;
                    if (!float.IsFinite(distanceValue) || distanceValue < 0f ||
                        distanceValue > distance) continue;
                    // Keeps the closest non-local hit within range; hitAny then tells whether the
                    // kept hit has a finite point.
                    if ((hitAny && distanceValue >= nearest) ||
                        _isLocal(candidate.collider)) continue;
                    nearest = distanceValue; hit = candidate;
                    hitAny = PlayerTarget.Finite(candidate.point);
                }
            // Floor results wait in per-sample slots, indexed across all rings, until the batch
            // completes.
            if (floor) { _floorHits[sample] = hit; _floorFound[sample] = hitAny; }
            else if (hitAny)
            {
                var local = hit.point - _origin;
                _onReturn(hit, now, false, _wave.Contains(local.x, local.y, local.z, _range));
            }
        }
        if (_next >= total)
        {
            _drawSegments = _offsets[3];
            // The measured batch duration feeds WaveInterval.
            _drawOrigin = _origin; _drawRange = _range; _batchSeconds = Math.Max(0f, now - _started);
            _publishWave?.Invoke(now);
            // Floor returns are published together, flagged as floor and tested against the wave
            // that was cast, before _drawWave takes that wave.
            for (int i = 0; i < _drawSegments; i++)
                if (_floorFound[i])
                {
                    var local = _floorHits[i].point - _origin;
                    _onReturn(_floorHits[i], now, true, _wave.Contains(local.x, local.y, local.z, _range));
                }
            _drawWave.CopyFrom(_wave);
            // Advancing the pass shifts floor radii, floor angles and pitches for the next batch.
            _completed = now; _next = 0; _pass++;
        }
    }

    internal void Reset()
    {
        _targets.Reset();
        _wave.Reset(); _drawWave.Reset();
        _next = _drawSegments = 0;
        _completed = float.NegativeInfinity;
        _pass = 0;
        _batchSeconds = 0f;
    }

    public void Dispose() => Reset();
}
