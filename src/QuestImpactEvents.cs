/*
 * Keeps one collision handler subscribed to the collision collectors on the local rig, on nearby
 * remote rigs and on items held in either hand. Tick rediscovers them every half second.
 * Collectors not found in the latest pass, or destroyed, are unsubscribed and dropped. Reset and
 * Dispose unsubscribe everything.
 */
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Echolocation;

/// <summary>Event-driven Quest bridge. Registration/unregistration owns delegate lifetime.</summary>
internal sealed class QuestImpactEvents : IDisposable
{
    private const int MaximumCollectors = 256;
    private readonly Il2CppSystem.Action<CollisionCollector.RelevantCollision> _handler;
    private readonly Action<string> _warning;
    private readonly Dictionary<int, CollisionCollector> _collectors = new Dictionary<int, CollisionCollector>();
    private readonly HashSet<int> _seen = new HashSet<int>();
    private readonly List<int> _removed = new List<int>();
    private float _nextDiscovery, _nextWarning;
    internal int Count => _collectors.Count;

    internal QuestImpactEvents(Action<CollisionCollector.RelevantCollision> capture, Action<string> warning)
    {
        // The handler is converted once and stored, so every -= passes the same delegate instance
        // that += subscribed.
        _handler = capture;
        _warning = warning;
    }

    internal void Tick(float now, Transform head, float range, RigManager local, IReadOnlyList<PlayerTarget> targets)
    {
        // Rediscovery runs only every half second. Impact events themselves arrive through the
        // subscribed handler between ticks.
        if (now < _nextDiscovery) return;
        _nextDiscovery = now + .5f; _seen.Clear();
        AddRig(local, now);
        if (targets != null)
        {
            for (int i = 0; i < Math.Min(targets.Count, 32); ++i)
            {
                PlayerTarget target = targets[i];
                // Checks at most 32 targets and skips any whose root is more than range plus 2
                // from the head.
                if (!target.Alive || Vector3.Distance(head.position, target.Root.position) > range + 2f) continue;
                try { AddRig(target.Root.GetComponent<RigManager>(), now); }
                catch (Exception ex) { Warn(now, ex); }
            }
        }
        _removed.Clear();
        // Removals are gathered first because the dictionary cannot change while it is being
        // enumerated.
        foreach (KeyValuePair<int, CollisionCollector> entry in _collectors)
            if (!_seen.Contains(entry.Key) || entry.Value == null) _removed.Add(entry.Key);
        foreach (int id in _removed) Remove(id, now);
    }

    private void AddRig(RigManager rig, float now)
    {
        try
        {
            if (rig == null || rig.physicsRig == null) return;
            PhysicsRig physics = rig.physicsRig;
            var collectors = physics._collisionCollectors;
            if (collectors != null)
                for (int i = 0; i < Math.Min(collectors.Length, 32); ++i) Add(collectors[i], now);
            AddHeld(physics.leftHand, now); AddHeld(physics.rightHand, now);
        }
        catch (Exception ex) { Warn(now, ex); }
    }

    private void AddHeld(Hand hand, float now)
    {
        if (hand == null || hand.m_CurrentAttachedGO == null) return;
        InteractableHost host = hand.m_CurrentAttachedGO.GetComponentInParent<InteractableHost>();
        if (host == null || !host.IsAttached) return;
        var collectors = host.GetComponentsInChildren<CollisionCollector>(false);
        for (int i = 0; i < Math.Min(collectors.Length, 8); ++i) Add(collectors[i], now);
    }

    private void Add(CollisionCollector collector, float now)
    {
        if (collector == null || !collector.gameObject.activeInHierarchy) return;
        int id = collector.GetInstanceID(); _seen.Add(id);
        // A collector seen while the 256 cap is reached is marked seen but not subscribed. It is
        // tried again on a later pass if space frees up.
        if (_collectors.ContainsKey(id) || _collectors.Count >= MaximumCollectors) return;
        try
        {
            collector.OnSignificantCollisionEnter += _handler;
            // If the Stay subscription fails, Enter is undone, so a collector is either fully
            // subscribed or not at all.
            try { collector.OnSignificantCollisionStay += _handler; }
            catch { collector.OnSignificantCollisionEnter -= _handler; throw; }
            _collectors.Add(id, collector);
        }
        catch (Exception ex) { Warn(now, ex); }
    }

    private void Remove(int id, float now)
    {
        // The entry is dropped before unsubscribing, and each unsubscribe has its own handler, so
        // one failure does not keep the other from running.
        CollisionCollector collector = _collectors[id]; _collectors.Remove(id);
        if (collector == null) return;
        try { collector.OnSignificantCollisionEnter -= _handler; } catch (Exception ex) { Warn(now, ex); }
        try { collector.OnSignificantCollisionStay -= _handler; } catch (Exception ex) { Warn(now, ex); }
    }

    private void Warn(float now, Exception ex)
    {
        if (now < _nextWarning) return;
        _nextWarning = now + 10f; _warning("Quest impact events: " + ex.GetBaseException().Message);
    }

    internal void Reset()
    {
        _removed.Clear(); foreach (int id in _collectors.Keys) _removed.Add(id);
        // Zeroing _nextDiscovery below makes the next Tick rediscover collectors immediately.
        foreach (int id in _removed) Remove(id, Time.unscaledTime);
        _seen.Clear(); _nextDiscovery = 0f;
    }
    public void Dispose() => Reset();
}
