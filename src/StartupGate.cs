namespace Echolocation;

/// <summary>
/// Holds gameplay back until the same player rig has stayed loaded for a short settle time.
/// </summary>
internal sealed class StartupGate
{
    /// <summary>
    /// One second of unscaled time, long enough for a scene's rig to finish spawning.
    /// </summary>
    private const float SettleSeconds = 1f;

    private bool _waiting;
    private int _headId;
    private int _rigId;
    private float _since;
    private float _last;

    /// <summary>
    /// Passes once the same head and rig ids have been reported for SettleSeconds. A new id pair,
    /// a non-finite clock or a clock that runs backwards restarts the wait; for example ids seen
    /// from 10.0 s pass at 11.0 s.
    /// </summary>
    internal bool Ready(float now, int headId, int rigId)
    {
        if (!float.IsFinite(now))
        {
            Reset();
            return false;
        }
        if (!_waiting || headId != _headId || rigId != _rigId || now < _last)
        {
            _waiting = true;
            _headId = headId;
            _rigId = rigId;
            _since = now;
        }
        _last = now;
        return now - _since >= SettleSeconds;
    }

    internal void Reset() => _waiting = false;
}
