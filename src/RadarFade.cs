/*
 * Computes fade weights from time and geometry: a smoothstep falloff behind a surface, and a
 * lifetime envelope with a short fade-in and a fade-out over the last 15%.
 */
namespace Echolocation;

/// <summary>Monotonic per-field envelope. It never writes Unity state.</summary>
internal struct RadarFade
{
    private float _birth;
    private float _lifetime;
    internal static RadarFade Begin(float now, float lifetime) => new() { _birth = now, _lifetime = Math.Max(.01f, lifetime) };
    private static float Smooth(float x) { x = Math.Clamp(x, 0f, 1f); return x * x * (3f - 2f * x); }

    /// <summary>Gap is the dominant face width. A quarter coverage wall can decay over its own radius.</summary>
    internal static float Gradient(float behind, float gap, float coverage, bool scenery)
    {
        if (!float.IsFinite(behind) || !float.IsFinite(gap) || !float.IsFinite(coverage) || gap <= 0f) return 0f;
        // With gap 2 and coverage 0.1, coverage is clamped to 0.25, so scale is 0.5. A behind
        // value of 0.25 gives ratio 0.5, decay 0.5, and 0.5275 for scenery.
        float scale = gap * Math.Clamp(coverage, .25f, 1f);
        float ratio = behind / scale;
        float decay = 1f - Smooth(ratio);
        return scenery ? .055f + .945f * decay : decay;
    }
    internal float Envelope(float now)
    {
        // A default-constructed value has lifetime 0 and always returns 0.
        if (!float.IsFinite(now) || now < _birth || _lifetime <= 0f) return 0f;
        float age = now - _birth;
        // For lifetime 2, the fade-in lasts 0.05 s. The fade-out runs from age 1.7 to 2.0, with a
        // value of 0.5 at age 1.85.
        float fadeIn = Smooth(age / Math.Min(.05f, _lifetime * .1f));
        float fadeOut = 1f - Smooth((age / _lifetime - .85f) / .15f);
        return fadeIn * fadeOut;
    }
    internal float Expiry => _birth + _lifetime;
}
