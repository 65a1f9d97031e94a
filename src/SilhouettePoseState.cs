namespace Echolocation;

/// <summary>
/// When a player silhouette mesh is baked. A NaN scan time asks for the live pose: a skinned mesh
/// is rebaked every pose interval. A finite scan time freezes the silhouette at that scan: it is
/// baked once for a scan newer than the committed one, and that snapshot is then committed as the
/// scan's appearance. A static mesh needs one snapshot; a scale change forces a rebake.
/// </summary>
internal sealed class SilhouettePoseState
{
    private float _nextPose;
    private float _bakedScan = float.NegativeInfinity;
    private float _committedScan = float.NegativeInfinity;

    internal bool HasSnapshot { get; private set; }

    /// <summary>
    /// A finite scan time newer than the committed scan.
    /// </summary>
    internal bool NewScan(float scanTime) => float.IsFinite(scanTime) && scanTime > _committedScan;

    /// <summary>
    /// Starts a bake when one is due and the shared work budget allows it.
    /// </summary>
    internal bool TryBegin(float now, float scanTime, bool skinned, bool scaleChanged, int vertices, DetectionWorkBudget work)
    {
        bool due = !HasSnapshot || scaleChanged
            || skinned && (float.IsFinite(scanTime)
                ? NewScan(scanTime) && _bakedScan != scanTime
                : float.IsFinite(now) && now >= _nextPose);
        return due && work.TryStart(vertices);
    }

    /// <summary>
    /// Records a finished bake; the next live bake waits DetectionWorkBudget.PoseInterval.
    /// </summary>
    internal void Complete(float now, float scanTime, bool skinned, int quality, int vertices, float frameSeconds)
    {
        HasSnapshot = true;
        _bakedScan = float.IsFinite(scanTime) ? scanTime : float.NegativeInfinity;
        _nextPose = now + DetectionWorkBudget.PoseInterval(quality, vertices, frameSeconds);
    }

    /// <summary>
    /// The snapshot can become the appearance of a new scan: a skinned mesh must have been baked
    /// for that scan, a static one only needs its snapshot.
    /// </summary>
    internal bool CanCommitScan(float scanTime, bool skinned) =>
        HasSnapshot && NewScan(scanTime) && (!skinned || _bakedScan == scanTime);

    internal void CommitScan(float scanTime, bool skinned)
    {
        if (CanCommitScan(scanTime, skinned)) _committedScan = scanTime;
    }
}
