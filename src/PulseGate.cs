/*
 * Two small filters that turn per-frame readings into single true results. PulseGate fires when a
 * level reaches a threshold and a cooldown has passed. PulseShortcutInput turns raw button states
 * into one-shot events for a double tap or a four-button chord. Both reset if time runs backwards
 * and reject non-finite input.
 */
namespace Echolocation;

/// <summary>Per-hand acoustic edge detector with monotonic cooldown and non-finite guards.</summary>
internal sealed class PulseGate
{
    private float _lastFire = float.NegativeInfinity;
    public bool TryFire(float now, float level, float threshold, float cooldown)
    {
        if (!float.IsFinite(now) || !float.IsFinite(level) || !float.IsFinite(threshold) || !float.IsFinite(cooldown) ||
            threshold <= 0 || level < threshold) return false;
        // Time going backwards clears the last fire time, so the next qualifying level fires at
        // once.
        if (now < _lastFire) _lastFire = float.NegativeInfinity;
        // The cooldown has a 0.05 s floor. With cooldown 0.3 and a fire at 2.0, a level at 2.2 is
        // rejected and one at 2.3 is accepted.
        if (now - _lastFire < Math.Max(.05f, cooldown)) return false;
        _lastFire = now; return true;
    }
    public void Reset() => _lastFire = float.NegativeInfinity;
}

/// <summary>Pure shortcut edge detector.</summary>
internal sealed class PulseShortcutInput
{
    private PulseShortcut _mode = PulseShortcut.Disabled;
    private bool _armed, _lastTap, _lastChord;
    private float _firstTap = float.NegativeInfinity, _lastTime = float.NegativeInfinity;

    /// <summary>Arms during an empty state; returns true only on a completed gesture edge.</summary>
    public bool Tick(float now, PulseShortcut mode, bool available, bool x, bool y, bool leftTrigger, bool rightTrigger, bool rightGrip = false)
    {
        // A mode change resets state and then falls through to the arming branch, so the first
        // tick in a new mode never fires.
        if (!available || !float.IsFinite(now) || mode != _mode || now < _lastTime) { Reset(); _mode = mode; if (!available || !float.IsFinite(now)) return false; }
        _lastTime = now;
        bool doubleTapMode = mode == PulseShortcut.DoubleTapX || mode == PulseShortcut.DoubleRightGrip;
        bool tapPressed = mode == PulseShortcut.DoubleRightGrip ? rightGrip : x;
        bool chord = x && y && leftTrigger && rightTrigger;
        if (!_armed)
        {
            // Double-tap modes arm once the tap button is up. Chord mode arms only when X, Y and
            // both triggers are all released.
            _armed = doubleTapMode ? !tapPressed : !(x || y || leftTrigger || rightTrigger);
            _lastTap = tapPressed; _lastChord = chord; return false;
        }
        bool fire = false;
        if (doubleTapMode && tapPressed && !_lastTap)
        {
            // Before any first tap, _firstTap is negative infinity, so the elapsed time exceeds
            // 0.45 and the press becomes the first tap. A second press 0.06 to 0.45 s later fires,
            // and a press under 0.06 s is ignored.
            float elapsed = now - _firstTap;
            if (elapsed is >= .06f and <= .45f) { fire = true; _firstTap = float.NegativeInfinity; }
            else if (elapsed > .45f) _firstTap = now;
        }
        // Firing disarms chord mode, so all four buttons must be released before the chord can
        // fire again.
        if (mode == PulseShortcut.BothTriggersPlusXY && chord && !_lastChord) { fire = true; _armed = false; }
        _lastTap = tapPressed; _lastChord = chord; return fire;
    }
    public void Reset() { _armed = _lastTap = _lastChord = false; _firstTap = _lastTime = float.NegativeInfinity; }
}
