/*
 * Works out which NPC ragdoll owns an AudioSource. At most once a second it caches the active
 * AIBrains, giving up when there are more than 128. Capture gathers PuppetMaster candidates from
 * the source's parent brain, parent PuppetMaster and parent behaviour. It adds candidates from
 * every cached brain whose SFX component plays that source. All candidates must agree on one
 * active owner, whose muscle colliders are then copied into an NpcSoundEmission. Any exception
 * yields null, with a warning at most every 10 s.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Echolocation;

/// <summary>Ragdoll collider ownership for an NPC sound source.</summary>
internal sealed class NpcSoundEmission : SoundEmitterSurface
{
    /// <summary>
    /// Passes no origin to the base surface.
    /// </summary>
    internal NpcSoundEmission(Collider[] colliders) : base(colliders, null) { }
}

/// <summary>
/// Identifies NPC ownership from SLZ brain-owned SFX components.
/// The sound path itself needs no extra tag or hook on the NPC prefabs.
/// SLZ's SubBehaviourSfx already aggregates Mouth, ImpactSFX, and LoopSFX;
/// ManagedAudioPlayer members cover Map_Movement and Map_DotLoop.
/// </summary>
internal sealed class NpcSoundSources
{
    /// <summary>
    /// Size limits at which discovery or snapshotting gives up instead of scanning very large sets.
    /// </summary>
    private const int MaximumBrains = 128;
    private const int MaximumMuscles = 128;
    private const int MaximumColliders = 256;
    private readonly Action<string> _warning;
    private readonly List<AIBrain> _brains = new(MaximumBrains);
    private float _nextDiscovery, _nextWarning;
    /// <summary>
    /// False while the cache is being rebuilt or was abandoned for size; Capture returns null until
    /// a refresh completes.
    /// </summary>
    private bool _discoveryComplete;

    internal NpcSoundSources(Action<string> warning) { _warning = warning; }

    internal NpcSoundEmission Capture(float now, AudioSource source)
    {
        if (!float.IsFinite(now) || source == null || !source.isActiveAndEnabled)
            return null;
        try
        {
            Refresh(now);
            if (!_discoveryComplete) return null;
            PuppetMaster owner = null;
            AIBrain parentBrain = source.GetComponentInParent<AIBrain>();
            PuppetMaster parentOwner = source.GetComponentInParent<PuppetMaster>();
            BehaviourBase behaviour = source.GetComponentInParent<BehaviourBase>();
            // The three parent lookups must name the same owner; an inactive or differing one
            // makes ownership ambiguous and the capture null.
            if (!MergeOwner(ref owner, parentBrain != null ? parentBrain.puppetMaster : null) ||
                !MergeOwner(ref owner, parentOwner) ||
                !MergeOwner(ref owner, behaviour != null ? behaviour.puppetMaster : null)) return null;

            // Catches sources that are not parented under the NPC; a matching brain without an
            // active PuppetMaster fails the whole capture.
            foreach (AIBrain brain in _brains)
            {
                if (brain == null || !brain.gameObject.activeInHierarchy) continue;
                BehaviourBaseNav navigation = brain.behaviour;
                if (navigation == null) continue;
                SubBehaviourSfx sfx = navigation.sfx;
                if (sfx == null || !Matches(sfx, source)) continue;
                PuppetMaster candidate = brain.puppetMaster;
                if (candidate == null || !candidate.gameObject.activeInHierarchy || !MergeOwner(ref owner, candidate)) return null;
            }
            return owner != null ? Snapshot(owner) : null;
        }
        catch (Exception ex)
        {
            if (now >= _nextWarning)
            {
                _nextWarning = now + 10f;
                _warning("NPC sound ownership was unavailable: " + ex.GetType().Name);
            }
            return null;
        }
    }

    private void Refresh(float now)
    {
        if (now < _nextDiscovery) return;
        _nextDiscovery = now + 1f;
        _brains.Clear();
        _discoveryComplete = false;
        Il2CppArrayBase<AIBrain> discovered =
            UnityEngine.Object.FindObjectsOfType<AIBrain>();
        // More than 128 brains leaves discovery incomplete, so captures return null until the next
        // attempt a second later.
        if (discovered.Length > MaximumBrains) return;
        foreach (AIBrain candidate in discovered)
        {
            if (candidate != null && candidate.gameObject.activeInHierarchy)
                _brains.Add(candidate);
        }
        _discoveryComplete = true;
    }

    /// <summary>
    /// Null candidates are neutral, so missing links never fail; an inactive candidate or one
    /// differing from the owner so far does.
    /// </summary>
    private static bool MergeOwner(ref PuppetMaster owner, PuppetMaster candidate)
    {
        if (candidate == null) return true;
        if (!candidate.gameObject.activeInHierarchy) return false;
        if (owner != null && owner != candidate) return false;
        owner = candidate;
        return true;
    }

    private static bool Matches(SubBehaviourSfx sfx, AudioSource source)
    {
        return Same(sfx._mouthSource, source) ||
               Same(sfx.impactSource, source) ||
               Same(sfx._loopSource, source) ||
               Same(ManagedSource(sfx._mapMovement), source) ||
               Same(ManagedSource(sfx._mapDotLoop), source);
    }

    private static bool Same(AudioSource candidate, AudioSource source)
    {
        return candidate != null && candidate == source;
    }

    /// <summary>
    /// Yields a source only while the player is live and its ID still equals the one the manager
    /// recorded.
    /// </summary>
    private static AudioSource ManagedSource(ManagedAudioPlayer managed)
    {
        if (managed == null) return null;
        AudioPlayer player = managed._ap;
        return player != null && !player.IsDespawned &&
               managed._Id == player.ID ? player.source : null;
    }

    private static NpcSoundEmission Snapshot(PuppetMaster owner)
    {
        var muscles = owner.muscles;
        // Ragdolls with no muscles or more than 128 give no surface.
        if (muscles == null || muscles.Length == 0 ||
            muscles.Length > MaximumMuscles)
            return null;

        var colliders = new List<Collider>();
        for (int m = 0; m < muscles.Length; m++)
        {
            Muscle muscle = muscles[m];
            if (muscle == null) continue;

            var found = muscle.colliders;
            if (found == null) continue;
            // Compared against the remaining budget: with 250 colliders collected, a muscle with
            // 10 more exceeds the 6 left and the snapshot is dropped.
            if (found.Length > MaximumColliders - colliders.Count)
                return null;
            for (int i = 0; i < found.Length; i++)
                colliders.Add(found[i]);
        }
        return colliders.Count > 0 ? new NpcSoundEmission(colliders.ToArray()) : null;
    }

    /// <summary>
    /// Forces the next Capture to rediscover brains and allows an immediate warning.
    /// </summary>
    internal void Reset()
    {
        _brains.Clear();
        _nextDiscovery = _nextWarning = 0f;
        _discoveryComplete = false;
    }
}
