/*
 * Holds the single phase that places all three rings and answers geometric tests against them:
 * ring radii, whether a point lies on a ring, whether a box reaches one, and how far a distance
 * trails a ring. Advance keeps the phase within [0, range/3).
 */
using System;

namespace Echolocation;

/// Three rings spaced a third of the range apart that share one phase:
/// Outward moves every ring together over the range; Inward mirrors the
/// radii from the outer edge.
internal sealed class RadarWave
{
    internal const int Rings = 3;
    internal const float HalfBand = .35f;
    private float _phase;

    internal RadarDirection Direction;

    internal void CopyFrom(RadarWave other) { _phase = other._phase; Direction = other.Direction; }
    internal void Reset() => _phase = 0f;

    internal void Advance(float elapsed, float range, float duration)
    {
        if (!float.IsFinite(elapsed) || elapsed <= 0 || range < 4f || duration < 2f)
            return;
        // Example: duration 12 and elapsed 0.1 give 0.2, while elapsed 0.5 gives 1.0, which is
        // capped to 0.35, so one step moves the rings by at most HalfBand.
        float pace = Math.Min(elapsed * 24f / duration, HalfBand);
        _phase = (_phase + pace) % (range / 3f);
    }

    /// <summary>
    /// The result equals band × duration / 24, the time the uncapped pace needs to cross one band:
    /// range 30 and duration 12 give 10 × 12 / 24 = 5 s.
    /// </summary>
    internal static float Interval(float range, float pace) =>
        Math.Clamp(range, 4f, 100f) / 3f * Math.Clamp(pace, 2f, 30f) / 24f;

    internal float Behind(float distance, float range)
    {
        float band = range / 3f;
        float coordinate = Direction == RadarDirection.Outward
            ? _phase : range - _phase;
        float value = Direction == RadarDirection.Outward
            ? coordinate - distance : distance - coordinate;
        // Example: Outward, range 30, phase 2 and distance 11 give -9, which wraps to 1, one unit
        // behind the ring at 12. Values within 0.0001 of a full band count as 0.
        float behind = ((value % band) + band) % band;
        return behind > band - .0001f ? 0f : behind;
    }

    /// <summary>
    /// Example: range 30 and phase 2 give radii 2, 12 and 22 Outward, or 28, 18 and 8 Inward.
    /// </summary>
    internal float Radius(int ring, float range) => Direction == RadarDirection.Outward
        ? Math.Max(.5f, ring * range / 3f + _phase)
        : range - ring * range / 3f - _phase;

    internal bool Intersects(float x, float y, float z, float ex, float ey,
        float ez, float range)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z) ||
            !float.IsFinite(ex) || !float.IsFinite(ey) || !float.IsFinite(ez) ||
            ex < 0 || ey < 0 || ez < 0) return false;
        if (Math.Abs(y) - ey > range + HalfBand) return false;
        // The box is folded into the positive quadrant; near and far are its closest and farthest
        // horizontal distances from the origin.
        float xMin = Math.Max(0f, Math.Abs(x) - ex), xMax = Math.Abs(x) + ex;
        float zMin = Math.Max(0f, Math.Abs(z) - ez), zMax = Math.Abs(z) + ez;
        float near = MathF.Sqrt(xMin * xMin + zMin * zMin), far = MathF.Sqrt(xMax * xMax + zMax * zMax);
        if (near > range + HalfBand || far < .5f) return false;
        for (int ring = 0; ring < Rings; ring++)
        {
            float radius = Radius(ring, range);
            // A ring counts as touching when its radius falls within the box's radial span widened
            // by the half band.
            if (radius >= near - HalfBand && radius <= far + HalfBand) return true;
        }
        return false;
    }

    internal bool Contains(float x, float y, float z, float range)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z) ||
            Math.Abs(y) > range + HalfBand) return false;
        float radial = MathF.Sqrt(x * x + z * z);
        // Points within 0.5 of the origin's vertical axis never count as on a ring.
        if (radial < .5f || radial > range + HalfBand) return false;
        for (int ring = 0; ring < Rings; ring++)
            if (Math.Abs(radial - Radius(ring, range)) <= HalfBand) return true;
        return false;
    }
}
