namespace Echolocation;

/// <summary>Paces explicit hand scans independently from footstep sonar.</summary>
internal sealed class HandScanInput
{
    internal const float Interval = 0.08f;

    private float _lastTick = -1f;
    private float _nextScan;

    /// <summary>Consumes one held sample at the configured cadence.</summary>
    internal bool TryScan(float now, bool available, bool held)
    {
        // Rejecting a sample also clears pacing, so the next valid held sample after a release or
        // bad clock scans at once.
        if (!available || !held || !float.IsFinite(now) || now < 0f)
        {
            Reset();
            return false;
        }

        if (now == _lastTick)
            return false;
        // A clock that runs backwards (scene reload, restart) resets pacing instead of blocking
        // scans until it catches up.
        if (now < _lastTick)
            Reset();
        _lastTick = now;

        if (now < _nextScan)
            return false;

        _nextScan = now + Interval;
        return true;
    }

    internal void Reset()
    {
        _lastTick = -1f;
        _nextScan = 0f;
    }
}
