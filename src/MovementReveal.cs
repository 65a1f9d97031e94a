using System;

namespace Echolocation;

/// <summary>
/// Reveals floating players while they are deliberately moving through air.
/// Speed alone would hide short teleports, while grounded presence is already
/// solved by footsteps, NPCs, and touch marks.
/// </summary>
internal sealed class MovementReveal
{
    private bool _initialized;
    private float _x, _y, _z, _time, _fastTime;

    /// <summary>
    /// Returns true once airborne horizontal speed has stayed at or above the threshold for 0.25 s
    /// of continuous samples.
    /// </summary>
    public bool Tick(float now, float x, float y, float z, float speedThreshold)
    {
        if (!float.IsFinite(now) || !float.IsFinite(x) ||
            !float.IsFinite(y) || !float.IsFinite(z))
        {
            Reset();
            return false;
        }

        float dt = now - _time;
        float dx = x - _x;
        float dy = y - _y;
        float dz = z - _z;
        float distance = MathF.Sqrt(dx * dx + dz * dz);
        // Gaps over 0.5 s, jumps of 3 m or more, vertical steps of 0.75 or more, or over 15 m/s
        // count as teleports and restart the dwell time.
        bool continuous = _initialized && dt > 0f && dt <= 0.5f &&
                          distance < 3f && MathF.Abs(dy) < 0.75f &&
                          distance / dt <= 15f;

        _initialized = true;
        _time = now;
        _x = x;
        _y = y;
        _z = z;

        if (!continuous)
        {
            _fastTime = 0f;
            return false;
        }

        if (distance / dt >= speedThreshold)
            _fastTime += dt;
        else
            _fastTime = 0f;

        // Require a sustained response so brief passes stay quieter.
        return _fastTime >= 0.25f;
    }

    public void Reset()
    {
        _initialized = false;
        _fastTime = 0f;
    }
}
