using System;

namespace Echolocation;

/// <summary>
/// Supplies an independent motion clock for footsteps. The 15 mm distance
/// floor rejects standing drift, and a legwork-sized distance keeps walking
/// footsteps but suppresses short obstacle wall-slides. Long air dwell belongs
/// to MovementReveal; immediate grounded noise belongs to TouchReveal.
/// </summary>
internal sealed class MovementStepGate
{
    private bool _initialized;
    private float _x, _y, _z, _time, _distance, _lastStep;

    /// <summary>
    /// Returns true roughly every 0.55 m of horizontal travel, at most once per 0.18 s.
    /// </summary>
    public bool Tick(float now, float x, float y, float z)
    {
        if (!float.IsFinite(now) || !float.IsFinite(x) || !float.IsFinite(y) ||
            !float.IsFinite(z))
        {
            Reset();
            return false;
        }

        float dt = now - _time;
        float dx = x - _x;
        float dy = y - _y;
        float dz = z - _z;
        float distance = MathF.Sqrt(dx * dx + dz * dz);
        bool continuous = _initialized && dt > 0f && dt <= 0.5f &&
                          distance <= 3f && MathF.Abs(dy) <= 0.75f &&
                          distance / dt <= 15f;

        // A discontinuity re-anchors the position and counts as a step time, so no step fires
        // straight after a teleport.
        if (!continuous)
        {
            _initialized = true;
            _x = x;
            _y = y;
            _z = z;
            _time = _lastStep = now;
            _distance = 0f;
            return false;
        }

        // Movement under 15 mm from the anchor is not accumulated, and the anchor stays, so
        // tracking jitter is filtered without hiding ordinary walking at any sampling rate.
        if (distance < 0.015f) return false;
        _x = x;
        _y = y;
        _z = z;
        _time = now;
        _distance += distance;
        if (_distance < 0.55f || now - _lastStep < 0.18f)
            return false;

        _distance = 0f;
        _lastStep = now;
        return true;
    }

    public void Reset()
    {
        _initialized = false;
        _distance = 0f;
    }
}
