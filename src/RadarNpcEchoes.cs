/*
 * Keeps short-lived render snapshots of NPCs that Radar rays touch, and redraws them while Radar
 * mode and its NPC option are on. Observe resolves a hit collider to an NPC root. The first time a
 * root is seen, it builds an entry from that root's enabled renderers; on every hit it refreshes
 * the entry's contact time and reveal state. Draw drops entries whose target is gone or has had no
 * contact for over five seconds, then draws the rest, starting each frame at a rotating index.
 * Each Prepare call grants a single new build, so Observe only creates entries after Prepare has
 * run.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Echolocation;

/// Snapshots of visible animated NPCs, drawn while Radar mode is active.
internal sealed class RadarNpcEchoes
{
    private readonly Settings _settings;
    private readonly Action<string> _warning;
    /// <summary>
    /// Entries are keyed by the root's instance ID, so hits on several colliders of one NPC share a
    /// snapshot; at most 24 are kept.
    /// </summary>
    private readonly Dictionary<int, Entry> _entries = new();
    private readonly List<int> _expired = new();
    private readonly List<Entry> _drawOrder = new(24);
    /// <summary>
    /// _first is the draw-order index the next Draw starts from; _builds counts the new entries
    /// Observe may still create.
    /// </summary>
    private int _first, _builds;
    private float _nextWarning;

    internal RadarNpcEchoes(Settings settings, Action<string> warning)
    {
        _settings = settings; _warning = warning;
    }

    /// <summary>
    /// Allows exactly one new snapshot until the next call, capping the renderer searches done per
    /// Prepare.
    /// </summary>
    internal void Prepare() => _builds = 1;

    internal void Observe(Collider collider, float now)
    {
        if (_settings.Mode != ScanMode.Radar || !_settings.RadarNpcs ||
            !float.IsFinite(now) || collider == null) return;
        try
        {
            // Prefers the puppet's target root, then an AIBrain transform, then the PuppetMaster
            // itself, so every collider of one NPC maps to the same root.
            var puppet = collider.GetComponentInParent<PuppetMaster>();
            var root = puppet != null ? puppet.targetRoot : null;
            if (root == null) root = collider.GetComponentInParent<AIBrain>()?.transform;
            if (root == null && puppet != null) root = puppet.transform;
            if (root == null || !root.gameObject.activeInHierarchy) return;
            int id = root.GetInstanceID();
            if (!_entries.TryGetValue(id, out var entry))
            {
                // A full table or a spent build allowance ignores unknown roots; they can still be
                // added on a later hit.
                if (_entries.Count >= 24 || _builds <= 0) return;
                _builds--;
                // Skinned renderers are taken before plain mesh renderers, up to 32 in total
                // across both.
                var renderers = new List<Renderer>(32);
                var skinned = root.GetComponentsInChildren<SkinnedMeshRenderer>(false);
                for (int i = 0; i < skinned.Length && renderers.Count < 32; i++)
                    if (skinned[i] != null && skinned[i].enabled) renderers.Add(skinned[i]);
                var meshes = root.GetComponentsInChildren<MeshRenderer>(false);
                for (int i = 0; i < meshes.Length && renderers.Count < 32; i++)
                    if (meshes[i] != null && meshes[i].enabled) renderers.Add(meshes[i]);
                // A root with no enabled renderer gets no entry, so a later hit tries to build it
                // again.
                if (renderers.Count == 0) return;
                entry = new Entry
                {
                    Target = new PlayerTarget { Root = root, AvatarRoot = root, Renderers = renderers.ToArray() }
                };
                _entries[id] = entry;
            }
            entry.LastContact = now;
            entry.Reveal.Scan(ScanMode.Radar, now, _settings.ScanPlayerLifetime);
        }
        catch (Exception e)
        {
            // Failures are reported at most once per five seconds of the caller's clock, to avoid
            // a warning on every ray.
            if (now >= _nextWarning)
            {
                _nextWarning = now + 5f;
                _warning("Radar NPC snapshot unavailable: " + e.GetBaseException().Message);
            }
        }
    }

    internal void Draw(float now, PlayerEchoRenderer renderer)
    {
        if (_settings.Mode != ScanMode.Radar || !_settings.RadarNpcs) { Reset(); return; }
        _expired.Clear();
        _drawOrder.Clear();
        foreach (var pair in _entries)
        {
            var entry = pair.Value;
            // Expired keys are collected here and removed after the loops, so the dictionary is
            // not changed while it is enumerated.
            if (!entry.Target.Alive || now - entry.LastContact > 5f) { _expired.Add(pair.Key); continue; }
            _drawOrder.Add(entry);
        }
        int count = _drawOrder.Count;
        // After entries expire, _first can exceed the new count, hence the modulo; an empty list
        // starts at 0 and avoids dividing by zero.
        int first = count > 0 ? _first % count : 0;
        for (int offset = 0; offset < count; offset++)
        {
            int i = (first + offset) % count;
            var entry = _drawOrder[i];
            float opacity = entry.Reveal.Opacity(ScanMode.Radar, now);
            if (opacity <= 0.01f) continue;
            bool used = renderer.PoseWorkUsed;
            renderer.Draw(now, entry.Target, true, opacity, false, entry.Reveal.LastScan, 0f);
            // If this draw is the first this frame to set PoseWorkUsed, the next frame starts just
            // after it. Example: count 4 and start 2 give the order 2,3,0,1; if entry 3 trips the
            // flag, _first becomes 0.
            if (!used && renderer.PoseWorkUsed) _first = (i + 1) % count;
        }
        foreach (int key in _expired) _entries.Remove(key);
    }

    internal void Reset()
    {
        _entries.Clear(); _expired.Clear(); _drawOrder.Clear(); _first = 0;
    }

    private sealed class Entry
    {
        internal PlayerTarget Target = null!;
        internal float LastContact;
        internal readonly PlayerRevealState Reveal = new();
    }
}
