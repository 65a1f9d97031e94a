namespace Echolocation;

/// <summary>
/// Timing of one shot tracer: a bright tip runs from the gun to the hit, its tail follows, and an
/// impact flash starts when the tip arrives.
/// </summary>
internal static class TracerStyle
{
    /// <summary>
    /// Visual tracer speed in m/s. The trip is capped at 40% of the lifetime, so long shots still
    /// arrive while the tracer is bright.
    /// </summary>
    private const float Speed = 400f;

    /// <summary>
    /// TailStart and HeadEnd are 0..1 positions from the gun to the hit. The tail starts moving
    /// half a trip after the tip, so it reaches the hit one and a half trips after the shot. For
    /// example 40 m with a 0.6 s lifetime takes 0.1 s: at 0.1 s the tip arrives, Impact is 1 and
    /// the tail is at 0.5. Alpha falls linearly over the lifetime; Impact fades from 1 at arrival
    /// to 0 at the end. Non-finite input or a lifetime of zero or less gives all zeros.
    /// </summary>
    internal static (float Alpha, float TailStart, float HeadEnd, float Impact) At(float age, float distance, float lifetime)
    {
        if (!float.IsFinite(age) || !float.IsFinite(distance) || !float.IsFinite(lifetime) || lifetime <= 0f
            || age < 0f || age >= lifetime) return (0f, 0f, 0f, 0f);
        float trip = Math.Min(Math.Max(distance, 0f) / Speed, lifetime * .4f);
        float head = trip > 0f ? Math.Clamp(age / trip, 0f, 1f) : 1f;
        float tail = trip > 0f ? Math.Clamp((age - trip * .5f) / trip, 0f, 1f) : 1f;
        float impact = age < trip ? 0f : 1f - (age - trip) / (lifetime - trip);
        return (1f - age / lifetime, tail, head, impact);
    }
}
