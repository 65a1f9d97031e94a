namespace Echolocation;

/// <summary>
/// Speech levels: the casual threshold reveals a player, the loud threshold gives the brightest
/// silhouette, and brightness rises with volume between them.
/// </summary>
internal static class VoiceResponse
{
    /// <summary>
    /// Brightness of a player revealed exactly at the casual threshold.
    /// </summary>
    private const float ThresholdStrength = .5f;

    /// <summary>
    /// Non-finite input gives the Normal default .012; values are held to the menu's .005..0.8.
    /// </summary>
    internal static float CasualThreshold(float value) =>
        float.IsFinite(value) ? Math.Clamp(value, .005f, .8f) : .012f;

    /// <summary>
    /// Non-finite input gives the Normal default .060; values are held to .01..1 and always stay
    /// one menu step (.005) above casual, e.g. a loud .02 with casual .05 becomes .055.
    /// </summary>
    internal static float LoudThreshold(float value, float casual)
    {
        float loud = float.IsFinite(value) ? Math.Clamp(value, .01f, 1f) : .060f;
        return Math.Max(loud, CasualThreshold(casual) + .005f);
    }

    /// <summary>
    /// 0 below the threshold; from 0.5 at the threshold up to 1 at loud. For example threshold
    /// .012, loud .060 and level .036 give 0.75.
    /// </summary>
    internal static float Strength(float level, float threshold, float loud)
    {
        if (!float.IsFinite(level) || !float.IsFinite(threshold) || level < threshold) return 0f;
        return ThresholdStrength + (1f - ThresholdStrength) * Loudness(level, threshold, loud);
    }

    /// <summary>
    /// 0 up to the threshold, rising linearly to 1 at loud; 1 at or above loud when loud is not
    /// above the threshold.
    /// </summary>
    internal static float Loudness(float level, float threshold, float loud)
    {
        if (!float.IsFinite(level) || !float.IsFinite(threshold) || !float.IsFinite(loud) || level <= threshold) return 0f;
        if (loud <= threshold) return level >= loud ? 1f : 0f;
        return Math.Clamp((level - threshold) / (loud - threshold), 0f, 1f);
    }
}

/// <summary>
/// Converts raw voice input to 0..1 levels.
/// </summary>
internal static class VoiceSignal
{
    /// <summary>
    /// Fusion's amplitude as a 0..1 level; non-finite input gives 0.
    /// </summary>
    internal static float FromFusion(float amplitude) =>
        float.IsFinite(amplitude) ? Math.Clamp(amplitude, 0f, 1f) : 0f;

    /// <summary>
    /// Root mean square of the samples, non-finite samples counting as 0; an empty window gives 0.
    /// </summary>
    internal static float Rms(Span<float> samples)
    {
        if (samples.Length == 0) return 0f;
        double energy = 0;
        foreach (float sample in samples)
            if (float.IsFinite(sample)) energy += sample * sample;
        return (float)Math.Sqrt(energy / samples.Length);
    }
}

/// <summary>
/// Holds a remote voice level across the short gaps between voice packets, then lets it fall.
/// </summary>
internal sealed class VoiceLevelHold
{
    /// <summary>
    /// A level is held for 0.25 s after its packet, then falls to 0 over the next 0.25 s.
    /// </summary>
    private const float HoldSeconds = .25f;
    private const float FallSeconds = .25f;

    private float _level;
    private float _time = float.NegativeInfinity;

    /// <summary>
    /// A louder sample replaces the held one at once. For example .08 at 1.0 s still reads .08 at
    /// 1.2 s, .04 at 1.375 s and 0 from 1.5 s. A non-finite or backwards clock drops the hold.
    /// </summary>
    internal float Sample(float now, float level)
    {
        if (!float.IsFinite(now) || now < _time)
        {
            _level = 0f;
            _time = float.NegativeInfinity;
        }
        float age = now - _time;
        float held = age <= HoldSeconds ? _level
            : _level * Math.Max(0f, 1f - (age - HoldSeconds) / FallSeconds);
        if (level < held) return held;
        _level = level;
        _time = now;
        return level;
    }
}
