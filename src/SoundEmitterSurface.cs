using UnityEngine;

namespace Echolocation;

/// <summary>
/// The solid colliders of the object that made a sound, and the point it was heard from when one
/// was sampled (a gun's fire point, for example). Echo rays aim at these surfaces.
/// </summary>
internal class SoundEmitterSurface
{
    private readonly Collider[] _colliders;

    internal SoundEmitterSurface(Collider[] colliders, Vector3? origin)
    {
        _colliders = colliders ?? Array.Empty<Collider>();
        Origin = origin;
    }

    internal int Count => _colliders.Length;
    internal Vector3? Origin { get; }

    internal Collider GetCollider(int index) => _colliders[index];

    /// <summary>
    /// A destroyed collider is never the emitter's own.
    /// </summary>
    internal bool IsOwnCollider(Collider collider)
    {
        if (collider == null) return false;
        foreach (Collider own in _colliders)
            if (own == collider) return true;
        return false;
    }
}
