using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Echolocation;

/// <summary>
/// Line of sight from the local head to another player's head or chest.
/// </summary>
internal sealed class VisibilityRaycaster
{
    private readonly Il2CppStructArray<RaycastHit> _hits = new(16);

    /// <summary>
    /// The target is seen when, along either ray, the nearest hit that is not on the local rig
    /// belongs to the target's root.
    /// </summary>
    internal bool CanSee(Vector3 origin, Transform localRoot, Transform targetRoot, Vector3 head, Vector3 chest) =>
        targetRoot != null && (Sees(origin, localRoot, targetRoot, head) || Sees(origin, localRoot, targetRoot, chest));

    private bool Sees(Vector3 origin, Transform localRoot, Transform targetRoot, Vector3 point)
    {
        Vector3 offset = point - origin;
        float distance = offset.magnitude;
        if (!float.IsFinite(distance) || distance < .01f) return false;
        // The ray reaches a little past the point so the target's own surface there is hit. Layer
        // 2 and triggers are ignored, as for the other scan rays.
        int count = Physics.RaycastNonAlloc(origin, offset / distance, _hits, distance + .05f, Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped the nearest hit, so it counts as not seen.
        if (count >= _hits.Length) return false;
        float nearest = float.PositiveInfinity;
        Transform owner = null;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = _hits[i];
            if (hit.collider == null || hit.distance >= nearest) continue;
            Transform transform = hit.collider.transform;
            if (localRoot != null && transform.IsChildOf(localRoot)) continue;
            nearest = hit.distance;
            owner = transform;
        }
        return owner != null && owner.IsChildOf(targetRoot);
    }
}
