/*
 * Detects a double clap from per-sample hand positions. Tick counts a clap when the hand distance
 * steps from above the contact distance to within it, but only after the hands have moved apart by
 * 0.10 beyond it. A second clap 0.12–1.5 s after the first returns true and starts a 0.6 s
 * cooldown. Bad input resets everything. A large time gap, a jump in hand position or a changed
 * threshold restarts tracking through BeginSample without clearing the cooldown. ContactDetected
 * marks a sample in which a clap counted.
 */
using UnityEngine;

namespace Echolocation;

/// <summary>
/// A clap is one closing edge of hand contact. Two claps within the allowed interval
/// emit one pulse.
/// </summary>
internal sealed class DoubleClapGesture
{
    private const float MinimumClapInterval = 0.12f;
    private const float MaximumClapInterval = 1.50f;
    private const float PulseCooldown = 0.60f;
    private const float MaximumSampleGap = 0.30f;

    private bool _initialized;
    private bool _armed;
    private bool _hasFirstClap;
    private Vector3 _lastLeft;
    private Vector3 _lastRight;
    private float _lastTime;
    private float _lastDistance;
    private float _firstClapTime;
    private float _nextPulseTime;
    private float _lastContactDistance;

    internal bool ContactDetected { get; private set; }

    public bool Tick(float now, Vector3 left, Vector3 right, bool available, float contactDistance = 0.30f)
    {
        ContactDetected = false;
        if (!available || !float.IsFinite(now) || !Finite(left) || !Finite(right))
        {
            Reset();
            return false;
        }

        float distance = Vector3.Distance(left, right);
        if (!float.IsFinite(distance)) { Reset(); return false; }
        // The contact distance is clamped to 0.15–0.45, and a non-finite value falls back to 0.30.
        contactDistance = float.IsFinite(contactDistance) ? System.Math.Clamp(contactDistance, 0.15f, 0.45f) : 0.30f;
        float clearDistance = contactDistance + 0.10f;
        float sampleGap = now - _lastTime;
        // Allowed hand movement between samples is 0.6, or 14 per second of gap if larger. At a
        // 1/90 s gap that is 0.6; at the 0.3 s maximum gap it is 4.2.
        float staleMovement = System.Math.Max(0.60f, sampleGap * 14f);
        if (!_initialized || contactDistance != _lastContactDistance || sampleGap <= 0f || sampleGap > MaximumSampleGap ||
            Vector3.Distance(left, _lastLeft) > staleMovement || Vector3.Distance(right, _lastRight) > staleMovement)
        {
            BeginSample(now, left, right, distance, contactDistance);
            return false;
        }

        // The previous sample apart and this one in contact mark the closing edge.
        bool wasApart = _lastDistance > contactDistance;
        bool isContact = distance <= contactDistance;
        _lastTime = now;
        _lastLeft = left;
        _lastRight = right;
        _lastDistance = distance;

        // An unanswered first clap expires after 1.5 s.
        if (_hasFirstClap && now - _firstClapTime > MaximumClapInterval) _hasFirstClap = false;
        // During the cooldown the gesture is disarmed, so the hands must separate again before the
        // next clap counts.
        if (now < _nextPulseTime)
        {
            _armed = false;
            _hasFirstClap = false;
            return false;
        }

        // Re-arm after separation. Once a player has separated anywhere inside the visible
        // window, any later close contact counts as a deliberate new clap.
        if (distance >= clearDistance) _armed = true;
        if (!_armed || !(wasApart && isContact)) return false;
        _armed = false;

        if (!_hasFirstClap)
        {
            _hasFirstClap = true;
            _firstClapTime = now;
            ContactDetected = true;
            return false;
        }

        float gap = now - _firstClapTime;
        // A second clap under 0.12 s is dropped, but the first clap stays pending. Claps at 0.0
        // and 0.5 return true, with the cooldown running until 1.1.
        if (gap < MinimumClapInterval) return false;
        _hasFirstClap = false;
        _nextPulseTime = now + PulseCooldown;
        ContactDetected = true;
        return true;
    }

    private void BeginSample(float now, Vector3 left, Vector3 right, float distance,
        float contactDistance)
    {
        // A clock that runs backwards clears the cooldown.
        if (_initialized && now < _lastTime) _nextPulseTime = 0f;
        _initialized = true;
        _lastTime = now;
        _lastLeft = left;
        _lastRight = right;
        _lastDistance = distance;
        _lastContactDistance = contactDistance;
        // The gesture arms only if the hands are already clear and no cooldown is running.
        _armed = distance >= contactDistance + 0.10f && now >= _nextPulseTime;
        _hasFirstClap = false;
    }

    private static bool Finite(Vector3 value) =>
        float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

    /// <summary>
    /// Unlike BeginSample, this also clears the cooldown.
    /// </summary>
    public void Reset()
    {
        ContactDetected = false;
        _initialized = false;
        _armed = false;
        _hasFirstClap = false;
        _nextPulseTime = 0f;
    }
}
