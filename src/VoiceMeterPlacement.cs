namespace Echolocation;

/// <summary>
/// Decides when the microphone is read and where the voice meters can be shown.
/// </summary>
internal static class VoiceMeterPlacement
{
    private const int UiLayer = 5;

    /// <summary>
    /// The UI layer when the camera renders it, otherwise its lowest rendered layer; -1 when it
    /// renders none.
    /// </summary>
    internal static int Layer(int cullingMask)
    {
        if ((cullingMask & (1 << UiLayer)) != 0) return UiLayer;
        for (int layer = 0; layer < 32; layer++)
            if ((cullingMask & (1 << layer)) != 0) return layer;
        return -1;
    }

    /// <summary>
    /// The microphone is read while echoes or a voice meter need it.
    /// </summary>
    internal static bool Sample(bool micEnabled, bool anyMeter) => micEnabled || anyMeter;

    /// <summary>
    /// A reading taken only for a meter (scanner modes) never makes an echo.
    /// </summary>
    internal static bool EmitsEcho(bool micEnabled, bool meterOnly) => micEnabled && !meterOnly;

    /// <summary>
    /// A headset camera is active while XR runs and renders stereo or to an eye.
    /// </summary>
    internal static bool Headset(bool active, bool stereo, bool xrEnabled, bool targetsEye) =>
        active && xrEnabled && (stereo || targetsEye);
}

/// <summary>
/// One voice meter reading against the casual and loud thresholds.
/// </summary>
internal readonly struct VoiceMeterReading
{
    /// <summary>
    /// A microphone sample older than 0.25 s (five polls) is stale.
    /// </summary>
    private const float FreshSeconds = .25f;

    /// <summary>
    /// The bar ends a third above the loud threshold, so loud sits at 75% of it.
    /// </summary>
    private const float LoudPosition = .75f;

    private readonly float _casual;
    private readonly float _loud;

    internal VoiceMeterReading(float level, float casual, float loud, bool fresh)
    {
        Available = fresh;
        Level = fresh && float.IsFinite(level) ? Math.Clamp(level, 0f, 1f) : 0f;
        _casual = casual;
        _loud = loud;
    }

    internal static bool IsFresh(float now, float sampleTime, bool micEnabled, bool hasLevel) =>
        micEnabled && hasLevel && float.IsFinite(now) && float.IsFinite(sampleTime)
        && now >= sampleTime && now - sampleTime <= FreshSeconds;

    internal float Level { get; }
    internal bool Available { get; }
    internal bool Detected => Available && Level >= _casual;
    internal bool Loud => Available && Level >= _loud;

    /// <summary>
    /// 0..1 positions on one bar scale; e.g. with loud .060 the bar ends at .080 and casual .012
    /// sits at 0.15.
    /// </summary>
    internal float Fill => Position(Level);
    internal float CasualMarker => Position(_casual);
    internal float LoudMarker => Position(_loud);

    private float Position(float value)
    {
        float top = _loud / LoudPosition;
        return float.IsFinite(value) && float.IsFinite(top) && top > 0f ? Math.Clamp(value / top, 0f, 1f) : 0f;
    }
}
