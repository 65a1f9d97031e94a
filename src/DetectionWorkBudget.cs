/*
 * Rations heavy main-thread work over time. BeginFrame grants one start per frame, TryStart takes
 * that start only for vertex counts from 1 to 500000 and once the cooldown has passed, and
 * Complete pushes the next start out in proportion to the measured cost. Static helpers pick
 * refresh intervals from quality and frame time.
 */
using System;

namespace Echolocation;

/// <summary>
/// Shared main-thread work scheduler. Frame speed changes only the wall-clock cost target.
/// </summary>
internal sealed class DetectionWorkBudget
{
    private float _now;
    private float _nextWork;
    private int _remaining;
    private double _millisecondsPerSecond;
    internal bool Used { get; private set; }

    internal void BeginFrame(float now, int quality, float frameSeconds)
    {
        Used = false;
        if (!float.IsFinite(now))
        {
            _remaining = 0;
            return;
        }

        // A clock that runs backwards clears the cooldown.
        if (now < _now) Reset();
        _now = now;

        _remaining = 1;
        // Work budget in milliseconds per second: 15 at quality 0, 30 at quality 2, otherwise 20,
        // and halved on slow frames. At quality 1, Complete(10) waits 10/20 = 0.5 s; on a slow
        // frame it waits 1 s.
        int target = quality == 0 ? 15 : quality == 2 ? 30 : 20;
        _millisecondsPerSecond = target;
        if (SlowFrame(frameSeconds)) _millisecondsPerSecond *= 0.5;
    }

    internal bool CanStart(int vertices) =>
        _remaining > 0 && vertices > 0 && vertices <= 500000 && _now >= _nextWork;

    internal bool TryStart(int vertices)
    {
        if (!CanStart(vertices)) return false;
        _remaining--;
        Used = true;
        return true;
    }

    internal void Complete(double milliseconds)
    {
        // An invalid or negative duration is charged as 10 ms.
        if (!double.IsFinite(milliseconds) || milliseconds < 0) milliseconds = 10;
        _nextWork = _now + (float)(milliseconds / _millisecondsPerSecond);
    }

    internal static float PoseInterval(int quality, int vertices, float frameSeconds)
    {
        // Meshes above 120000 vertices always get 0.35 s, and slow frames raise any interval to at
        // least 0.2 s.
        float normal = vertices > 120000
            ? 0.35f : quality == 0 ? 0.1f : quality == 2 ? 0.05f : 1f / 15f;
        return SlowFrame(frameSeconds) ? Math.Max(0.2f, normal) : normal;
    }

    internal static float VisibilityInterval(int quality, float frameSeconds) =>
        SlowFrame(frameSeconds) ? 0.2f : quality == 0 ? 0.1f : quality == 2 ? 0.05f : 1f / 15f;

    /// <summary>
    /// A frame is slow when it is longer than 1/60 s or when its time is unknown.
    /// </summary>
    private static bool SlowFrame(float seconds) => !float.IsFinite(seconds) || seconds > 1f / 60f;

    internal void Reset()
    {
        _remaining = 0;
        _now = _nextWork = 0f;
        Used = false;
    }
}
