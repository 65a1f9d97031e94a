/*
 * Turns a stream of positions, here accumulated travel, into discrete step events. Each call
 * compares the position with a probe taken at least 0.05 s earlier to get planar speed. It fires
 * once planar distance since the last step reaches one stride, or a shorter first-step distance
 * when not yet walking, with steps at least 0.18 s apart. Long gaps, time going backwards, a new
 * support ID or a changed stride restart tracking through Begin without firing. Not moving for
 * 0.22 s ends the walking phase.
 */
namespace Echolocation;

/// <summary>Planar step detector fed with a remote player's accumulated travel.</summary>
internal sealed class RemoteWalkDetector
{
    private const float ProbeInterval = 0.05f;
    /// <summary>
    /// More than this many seconds between observations restarts tracking.
    /// </summary>
    private const float MaximumGap = 0.75f;
    private const float MinimumStepInterval = 0.18f;
    private const float StopInterval = 0.22f;
    private const float MinimumSpeed = 0.18f;
    /// <summary>
    /// A 3D speed above this is treated as a jump in position and rebases tracking instead of
    /// producing a step.
    /// </summary>
    private const float MaximumSpeed = 8f;

    private bool _initialized;
    private bool _walking;
    private int _supportId;
    private float _stride;
    private float _lastObservation;
    private float _probeTime;
    private float _probeX;
    private float _probeY;
    private float _probeZ;
    private float _stepX;
    private float _stepZ;
    private float _lastStep = float.NegativeInfinity;
    private float _lastMoving;
    private float _observedX;
    private float _observedZ;

    public bool TryStep(float now, float x, float y, float z, bool grounded, int supportId, float stepDistance, out float strength)
    {
        strength = 0f;
        // The next valid call after a reset starts fresh through Begin and cannot fire.
        if (!grounded || !float.IsFinite(now) || now < 0f || !float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z) ||
            !float.IsFinite(stepDistance) || stepDistance <= 0f)
        {
            Reset();
            return false;
        }

        // A stride change of more than 0.001 after clamping restarts tracking.
        float stride = Math.Clamp(stepDistance, 0.2f, 1.2f);
        if (!_initialized || now < _lastObservation || now - _lastObservation > MaximumGap ||
            supportId != _supportId || Math.Abs(stride - _stride) > 0.001f)
        {
            Begin(now, x, y, z, supportId, stride);
            return false;
        }
        if (now == _lastObservation)
            return false;

        _lastObservation = now;
        // Exact comparison: unchanged coordinates mean no new movement was reported.
        bool progressed = x != _observedX || z != _observedZ;
        _observedX = x;
        _observedZ = z;
        if (!progressed)
        {
            if (now - _lastMoving >= StopInterval)
            {
                _walking = false;
                _probeX = _stepX = x;
                _probeZ = _stepZ = z;
                _probeY = y;
                _probeTime = now;
            }
            return false;
        }

        float elapsed = now - _probeTime;
        if (elapsed < ProbeInterval)
            return false;

        double dx = x - _probeX;
        double dy = y - _probeY;
        double dz = z - _probeZ;
        double planar = Math.Sqrt((dx * dx) + (dz * dz));
        double full = Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        double speed = planar / elapsed;
        // Vertical motion counts toward this limit but not toward walking speed.
        if (full / elapsed > MaximumSpeed)
        {
            Begin(now, x, y, z, supportId, stride);
            return false;
        }

        _probeTime = now;
        _probeX = x;
        _probeY = y;
        _probeZ = z;

        if (speed < MinimumSpeed)
        {
            if (now - _lastMoving >= StopInterval)
            {
                _walking = false;
                _stepX = x;
                _stepZ = z;
            }
            return false;
        }

        _lastMoving = now;
        double sdx = x - _stepX;
        double sdz = z - _stepZ;
        double traveled = Math.Sqrt((sdx * sdx) + (sdz * sdz));
        // The first step needs only 35% of the stride, clamped to 0.1–0.18. For stride 0.7, that
        // is 0.18 to start, then a full 0.7 for each later step.
        float required = _walking ? stride : Math.Clamp(stride * 0.35f, 0.1f, 0.18f);
        if (traveled < required || now - _lastStep < MinimumStepInterval)
            return false;

        _walking = true;
        _lastStep = now;
        _stepX = x;
        _stepZ = z;
        // For example, speed 2 gives 0.61, and any speed of 5 or more gives 1.
        strength = Math.Clamp(0.35f + ((float)speed * 0.13f), 0.35f, 1f);
        return true;
    }

    /// <summary>
    /// Other fields stay stale until Begin rewrites them on the next valid call.
    /// </summary>
    public void Reset()
    {
        _initialized = false;
        _walking = false;
        _lastStep = float.NegativeInfinity;
    }

    private void Begin(float now, float x, float y, float z, int supportId, float stride)
    {
        _initialized = true;
        _walking = false;
        _supportId = supportId;
        _stride = stride;
        _lastObservation = now;
        _probeTime = now;
        _probeX = _stepX = _observedX = x;
        _probeY = y;
        _probeZ = _stepZ = _observedZ = z;
        _lastStep = float.NegativeInfinity;
        _lastMoving = now;
    }
}
