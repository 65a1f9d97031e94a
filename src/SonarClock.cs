/*
 * Pulses on the first available tick and then every half second, holding a steady schedule across
 * uneven frames.
 */
namespace Echolocation;

/// <summary>Steady half-second pulse clock.</summary>
internal sealed class SonarClock
{
    internal const float Interval = 0.5f;
    private const float FrameTolerance = 0.05f;
    private bool _started;
    private float _lastTick;
    private float _lastPulse;
    private double _nextPulse;

    internal bool TryPulse(float now, bool available)
    {
        if (!available || !float.IsFinite(now) || now < 0f)
        {
            Reset();
            return false;
        }
        // Time going backwards resets the clock, so the next pulse is immediate.
        if (_started && now < _lastTick)
            Reset();
        _lastTick = now;
        if (!_started)
        {
            _started = true;
            _lastPulse = now;
            _nextPulse = (double)now + Interval;
            return true;
        }
        if (now == _lastPulse || now < _nextPulse)
            return false;
        // Slightly late frames keep the grid: due 1.0 and reached at 1.03, the next pulse is at
        // 1.5. Later than 0.05 rebases it: reached at 1.2, the next is at 1.7.
        _nextPulse = now - _nextPulse <= FrameTolerance ? _nextPulse + Interval : (double)now + Interval;
        _lastPulse = now;
        return true;
    }

    internal void Reset()
    {
        _started = false;
        _lastTick = _lastPulse = 0f;
        _nextPulse = 0d;
    }
}
