/*
 * Works out which world object's rigidbody owns an AudioSource. At most once a second it caches
 * ImpactSFX, CollisionSFX and Gun components, abandoning the refresh when together they exceed
 * 512. Capture matches the source against each cached component's live managed players. The
 * rigidbodies of matching components are merged, and any missing, inactive or conflicting one
 * voids the result. A matching gun also supplies its fire-point position. Snapshot then copies the
 * owner's solid colliders into a SoundEmitterSurface, and exceptions return null with a warning at
 * most every 10 s.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using UnityEngine;

namespace Echolocation;

/// <summary>
/// Identifies world-object ownership from SLZ's existing sound components.
/// </summary>
internal sealed class ObjectSoundSources
{
    /// <summary>
    /// Budget shared by all three component kinds and checked together in Refresh.
    /// </summary>
    private const int MaximumComponents = 512;
    private const int MaximumColliders = 256;
    private readonly Action<string> _warning;
    private readonly List<ImpactSFX> _impacts = new(MaximumComponents);
    private readonly List<CollisionSFX> _collisions = new(MaximumComponents);
    private readonly List<Gun> _guns = new(MaximumComponents);
    private float _nextDiscovery, _nextWarning;
    private bool _discoveryComplete;

    internal ObjectSoundSources(Action<string> warning) { _warning = warning; }

    /// <summary>Returns the collider surface of the rigidbody owning a live,
    /// supported SLZ source, or null when ownership is missing or ambiguous.</summary>
    internal SoundEmitterSurface Capture(float now, AudioSource source)
    {
        if (!float.IsFinite(now) || source == null || !source.isActiveAndEnabled)
            return null;
        try
        {
            Refresh(now);
            if (!_discoveryComplete) return null;
            Rigidbody owner = null;
            // Each matching impact or collision component contributes its own rigidbody field,
            // falling back to a Rigidbody on the same GameObject.
            foreach (ImpactSFX component in _impacts)
            {
                if (component == null || !component.isActiveAndEnabled ||
                    !Matches(component._mapImpact, source)) continue;
                Rigidbody candidate = component._rb;
                if (candidate == null) candidate = component.GetComponent<Rigidbody>();
                if (!MergeOwner(ref owner, candidate)) return null;
            }
            foreach (CollisionSFX component in _collisions)
            {
                if (component == null || !component.isActiveAndEnabled) continue;
                // Collision components match on either their impact player or their slide player.
                if (!Matches(component._mapImpact, source) &&
                    !Matches(component._mapSlide, source)) continue;
                Rigidbody candidate = component._body;
                if (candidate == null) candidate = component.GetComponent<Rigidbody>();
                if (!MergeOwner(ref owner, candidate)) return null;
            }
            Gun ownerGun = null;
            // Stays null when no gun matched or no finite position was found, leaving the surface
            // without an origin.
            Vector3? sampledOrigin = null;
            foreach (Gun gun in _guns)
            {
                if (gun == null || !gun.isActiveAndEnabled) continue;
                GunSFX component = gun.gunSFX;
                if (component == null || !component.isActiveAndEnabled ||
                    !Matches(component._gunshotMap, source)) continue;
                // Two different guns playing the same source make ownership ambiguous.
                if (ownerGun != null && ownerGun != gun) return null;
                ownerGun = gun;
                // Fall back in order to the gun host, the GunSFX host, and
                // the gun's own rigidbody.
                Rigidbody candidate = gun.host != null ? gun.host.Rb : null;
                if (candidate == null && component._host != null) candidate = component._host.Rb;
                if (candidate == null) candidate = gun.GetComponent<Rigidbody>();
                if (!MergeOwner(ref owner, candidate)) return null;
                Transform firePoint = gun.firePointTransform;
                // Prefers the fire point, falling back to the gun transform when the fire point is
                // missing or not finite.
                Vector3 origin = firePoint != null ? firePoint.position : gun.transform.position;
                if (!Finite(origin)) origin = gun.transform.position;
                if (Finite(origin)) sampledOrigin = origin;
            }
            // Null when no supported component plays this source.
            return owner != null ? Snapshot(owner, sampledOrigin) : null;
        }
        catch (Exception ex)
        {
            if (now >= _nextWarning)
            {
                _nextWarning = now + 10f;
                _warning("Object sound ownership was unavailable: " + ex.GetType().Name);
            }
            return null;
        }
    }

    private void Refresh(float now)
    {
        if (now < _nextDiscovery) return;
        _nextDiscovery = now + 1f;
        _discoveryComplete = false;
        _impacts.Clear();
        _collisions.Clear();
        _guns.Clear();
        var impacts = UnityEngine.Object.FindObjectsOfType<ImpactSFX>();
        var collisions = UnityEngine.Object.FindObjectsOfType<CollisionSFX>();
        var guns = UnityEngine.Object.FindObjectsOfType<Gun>();
        // Each count is compared with what remains of the 512 budget: 300 impacts and 150
        // collisions leave 62, so 100 guns abandon the refresh with discovery incomplete.
        if (impacts.Length > MaximumComponents ||
            collisions.Length > MaximumComponents - impacts.Length ||
            guns.Length > MaximumComponents - impacts.Length - collisions.Length)
            return;
        for (int i = 0; i < impacts.Length; i++)
            if (impacts[i] != null) _impacts.Add(impacts[i]);
        for (int i = 0; i < collisions.Length; i++)
            if (collisions[i] != null) _collisions.Add(collisions[i]);
        for (int i = 0; i < guns.Length; i++)
            if (guns[i] != null) _guns.Add(guns[i]);
        _discoveryComplete = true;
    }

    private static bool Matches(ManagedAudioPlayer managed, AudioSource source)
    {
        if (managed == null) return false;
        AudioPlayer player = managed._ap;
        // The player must be live, still carry the ID the manager recorded, and play exactly this
        // source.
        return player != null && !player.IsDespawned &&
               managed._Id == player.ID && player.source != null &&
               player.source == source;
    }

    /// <summary>
    /// Unlike the NPC merge, a null or inactive candidate fails here, so a matching component with
    /// no usable rigidbody voids the capture.
    /// </summary>
    private static bool MergeOwner(ref Rigidbody owner, Rigidbody candidate)
    {
        if (candidate == null || !candidate.gameObject.activeInHierarchy)
            return false;
        if (owner != null && owner != candidate) return false;
        owner = candidate;
        return true;
    }

    private static bool Finite(Vector3 value)
    {
        return float.IsFinite(value.x) && float.IsFinite(value.y) &&
               float.IsFinite(value.z);
    }

    private static SoundEmitterSurface Snapshot(Rigidbody owner, Vector3? origin)
    {
        // Searches inactive children too; more than 256 colliders gives no surface.
        var found = owner.GetComponentsInChildren<Collider>(true);
        if (found == null || found.Length == 0 || found.Length > MaximumColliders)
            return null;
        var colliders = new List<Collider>(found.Length);
        for (int i = 0; i < found.Length; i++)
        {
            Collider candidate = found[i];
            // Keeps only non-trigger colliders attached to the owner itself, excluding children
            // that have their own rigidbody.
            if (candidate != null && candidate.attachedRigidbody == owner && !candidate.isTrigger)
                colliders.Add(candidate);
        }
        return colliders.Count > 0
            ? new SoundEmitterSurface(colliders.ToArray(), origin)
            : null;
    }

    /// <summary>
    /// Clears caches and timers so the next Capture rediscovers components and may warn at once.
    /// </summary>
    internal void Reset()
    {
        _impacts.Clear();
        _collisions.Clear();
        _guns.Clear();
        _nextDiscovery = _nextWarning = 0f;
        _discoveryComplete = false;
    }
}
