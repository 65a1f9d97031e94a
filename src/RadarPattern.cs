/*
 * Pure functions that tell the Radar scanner where to aim each ray. Their results depend on the
 * sample, ring and pass numbers, so successive sweeps land on new points.
 */
using System;

namespace Echolocation;

/// Ray sample layout for the Radar rings: sample counts, angles, floor radii
/// and pitches, shifted on every pass.
internal static class RadarPattern
{
    private static float Fraction(float value) => value - MathF.Floor(value);

    internal static float FloorRadius(float radius, int sample, int pass,
        float range, RadarDirection direction)
    {
        float band = range / 3f;
        float drift = Fraction(sample * 0.7548776662466927f +
                               pass * 0.5698402909980532f);
        // Every third sample stays within min(0.3, band/10) of its ring, while the others scatter
        // over a whole band. For example, range 30 gives a band of 10, so an offset of up to 10
        // units.
        float offset = sample % 3 == 0
            ? drift * Math.Min(0.3f, band * 0.1f)
            : drift * band;
        float signedOffset = direction == RadarDirection.Outward
            ? offset : -offset;
        float value = radius + signedOffset;
        // The double modulo wraps negative Inward results into [0, range), and the result is then
        // kept at least 0.5.
        return Math.Max(0.5f, ((value % range) + range) % range);
    }

    internal static float FloorAngle(int sample, int count, int ring, int pass) =>
        Angle(sample, count, ring) + pass * 2.39996323f;

    internal static float Pitch(int sample, int pass, float radius)
    {
        int cycle = sample / 2 + pass;
        // Even samples aim at heights -1.2, -0.6, 0 or 0.6 at the ring radius. Odd samples step
        // through 12 pitches from -85° to +85° in steps of 170/11°.
        if ((sample & 1) == 0)
            return MathF.Atan2(-1.2f + cycle % 4 * 0.6f, Math.Max(radius, 0.5f));
        return (-85f + cycle % 12 * (170f / 11f)) * MathF.PI / 180f;
    }

    internal static int Samples(float radius, float spacing, int quality)
    {
        // Example: radius 10 and spacing 0.5 give floor(125.66) = 125, kept at quality 1 but cut
        // to 96 at quality 0.
        int cap = quality == 0 ? 96 : quality == 2 ? 192 : 128;
        return Math.Clamp((int)MathF.Floor(2f * MathF.PI * radius /
            Math.Max(0.2f, spacing)), 24, cap);
    }

    internal static float Angle(int sample, int count, int ring) =>
        (sample + ring * 0.37f) * (2f * MathF.PI / count);
}
