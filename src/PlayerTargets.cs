/*
 * Builds a list of remote multiplayer players at most every half second by reading the LabFusion
 * player registry through reflection, then answers which listed player owns a sound or a
 * transform. Refresh binds the reflected members on first use and filters registry entries down to
 * visible remote rigs. It reuses one cache entry per rig root, so footstep sources, renderers and
 * foot bones are rescanned only every five seconds. FindSoundOwner and ContainsPlayerTransform
 * read only the list that Refresh last built. Reset drops all state and makes the next Refresh run
 * at once.
 */
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using UnityEngine;

namespace Echolocation;

/// <summary>Direct LabFusion adapter.</summary>
internal sealed class PlayerTargets
{
    private readonly Action<string> _warning;
    /// <summary>
    /// Bind assigns this field last, so it stays null until every lookup has succeeded, and Refresh
    /// treats null as the cue to bind again.
    /// </summary>
    private FieldInfo _players;
    private PropertyInfo _id, _smallId, _isMe, _validId, _hasRig, _forceHide, _refs, _rigManager, _head;
    /// <summary>
    /// Refresh reads these against its now argument: one gates the half-second refresh, the other
    /// allows one warning per ten seconds for both failure paths.
    /// </summary>
    private float _nextRefresh, _nextWarning;
    private readonly List<PlayerTarget> _targets = new(32);
    /// <summary>
    /// Keyed by the rig root's instance ID, so a player keeps one PlayerTarget across refreshes
    /// while the same avatar and small ID stay in place.
    /// </summary>
    private readonly Dictionary<int, PlayerTarget> _cache = new();
    private readonly HashSet<int> _seen = new();
    /// <summary>
    /// Holds stale keys gathered first, because _cache cannot be modified while its keys are being
    /// enumerated.
    /// </summary>
    private readonly List<int> _removed = new();
    internal IReadOnlyList<PlayerTarget> Targets => _targets;
    internal string Status { get; private set; } = "Waiting for Fusion players";
    internal PlayerTargets(Action<string> warning) => _warning = warning;

    internal void Refresh(float now, Transform localRoot)
    {
        // Calls within half a second of the last refresh keep the previous list unchanged.
        if (now < _nextRefresh) return;
        _nextRefresh = now + .5f;
        _targets.Clear();
        _seen.Clear();
        try
        {
            if (_players == null) Bind();
            // If the registry cannot be bound or read yet, this returns before the pruning below,
            // so the cache and Status are left as they were.
            if (_players?.GetValue(null) is not System.Collections.IEnumerable players) return;
            int seen = 0;
            foreach (object entry in players)
            {
                // Caps the work per refresh at 128 registry entries examined and 32 targets kept.
                if (++seen > 128 || _targets.Count >= 32) break;
                try
                {
                    object id = _id.GetValue(entry);
                    if (id == null) continue;
                    // Skips the local player, invalid IDs, entries without a rig and force-hidden
                    // players, in that order.
                    object value = _isMe.GetValue(id); if (value is true) continue;
                    value = _validId.GetValue(id); if (value is not true) continue;
                    value = _hasRig.GetValue(entry); if (value is not true) continue;
                    value = _forceHide.GetValue(entry); if (value is true) continue;
                    object refs = _refs.GetValue(entry);
                    if (refs == null || _rigManager.GetValue(refs) is not RigManager rig || rig == null || rig.avatar == null) continue;
                    Transform root = rig.transform;
                    // Guards against a registry entry that resolves to the local rig, or to a rig
                    // nested under it.
                    if (root == localRoot || (localRoot != null && root.IsChildOf(localRoot))) continue;
                    Transform avatar = rig.avatar.transform;
                    int cacheKey = root.GetInstanceID();
                    int fusionPlayerId = Convert.ToInt32(_smallId.GetValue(id));
                    // A new avatar transform or a new small ID under the same root counts as a
                    // different player, so a fresh entry replaces the cached one.
                    if (!_cache.TryGetValue(cacheKey, out PlayerTarget target) || target.AvatarRoot != avatar || target.FusionPlayerId != fusionPlayerId)
                    {
                        target = new PlayerTarget { Root = root, AvatarRoot = avatar, FusionPlayerId = fusionPlayerId };
                        _cache[cacheKey] = target;
                    }
                    // Head and pelvis are reread on every refresh, unlike the five-second
                    // component scan below.
                    target.Head = _head.GetValue(refs) as Transform;
                    target.Pelvis = rig.physicsRig != null ? rig.physicsRig.m_pelvis : null;
                    if (now >= target.NextComponents)
                    {
                        target.NextComponents = now + 5f;
                        // Takes only the first 16 footstep components found and skips null slots,
                        // so fewer than 16 may be stored.
                        Il2CppArrayBase<FootstepSFX> rawSources = root.GetComponentsInChildren<FootstepSFX>(false);
                        var sources = new List<FootstepSFX>(Math.Min(16, rawSources.Length));
                        for (int index = 0; index < Math.Min(16, rawSources.Length); index++)
                            if (rawSources[index] != null) sources.Add(rawSources[index]);
                        target.Footsteps = sources.ToArray();
                        Il2CppArrayBase<Renderer> rawRenderers = avatar.GetComponentsInChildren<Renderer>(false);
                        // Collects up to 128 enabled, active mesh or skinned renderers, each
                        // scored by the squared size of its bounds.
                        var renderers = new List<(Renderer Item, float Score)>(Math.Min(128, rawRenderers.Length));
                        for (int index = 0; index < rawRenderers.Length && renderers.Count < 128; index++)
                        {
                            Renderer renderer = rawRenderers[index];
                            if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy &&
                                (renderer.TryCast<SkinnedMeshRenderer>() != null || renderer.TryCast<MeshRenderer>() != null))
                                renderers.Add((renderer, renderer.bounds.size.sqrMagnitude));
                        }
                        // Sorts largest first and keeps 32. With 40 qualifying renderers, the 8
                        // smallest are dropped.
                        renderers.Sort((left, right) => right.Score.CompareTo(left.Score));
                        target.Renderers = new Renderer[Math.Min(32, renderers.Count)];
                        for (int index = 0; index < target.Renderers.Length; index++)
                            target.Renderers[index] = renderers[index].Item;
                        // Foot bones are set only for a humanoid Animator. If the lookup throws,
                        // both feet are cleared rather than left half-set.
                        try
                        {
                            Animator animator = avatar.GetComponentInChildren<Animator>();
                            if (animator != null && animator.isHuman)
                            {
                                target.LeftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
                                target.RightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
                            }
                        }
                        catch (Exception) { target.LeftFoot = target.RightFoot = null; }
                    }
                    // A target that is not Alive is left out of _seen, so the pruning below also
                    // evicts it from the cache.
                    if (!target.Alive) continue;
                    _seen.Add(cacheKey);
                    _targets.Add(target);
                }
                catch (Exception ex)
                {
                    // A failure on one entry skips only that player; the loop goes on to the rest.
                    if (now >= _nextWarning) { _nextWarning = now + 10f; _warning("Player rig unavailable during refresh: " + ex.GetBaseException().Message); }
                }
            }
            Status = $"Tracking {_targets.Count} remote Fusion players";
        }
        catch (Exception ex)
        {
            // A failure outside the per-entry handler empties the list. Since _seen is empty too,
            // the pruning below clears the whole cache.
            _targets.Clear();
            Status = "Fusion player tracking unavailable";
            if (now >= _nextWarning) { _nextWarning = now + 10f; _warning($"{Status}: {ex.GetBaseException().Message}"); }
        }
        _removed.Clear();
        foreach (int cacheKey in _cache.Keys) if (!_seen.Contains(cacheKey)) _removed.Add(cacheKey);
        foreach (int cacheKey in _removed) _cache.Remove(cacheKey);
    }

    /// <summary>
    /// Matches voice echoes by small ID and world echoes by audio source. It returns null if no
    /// target matches, if two different targets match, or if any check throws.
    /// </summary>
    internal PlayerTarget FindSoundOwner(EchoEvent echo)
    {
        if (echo.Kind is not EchoKind.Voice and not EchoKind.World) return null;
        // Voice IDs outside 0 to 255 cannot match a small ID, so they are rejected before the
        // scan.
        if (echo.Kind == EchoKind.Voice && (echo.PlayerId < 0 || echo.PlayerId > byte.MaxValue)) return null;
        AudioSource source = echo.Source;
        if (echo.Kind == EchoKind.World && source == null) return null;
        PlayerTarget owner = null;
        foreach (PlayerTarget target in _targets)
        {
            try
            {
                if (!target.Alive) continue;
                bool matched = echo.Kind == EchoKind.Voice
                    ? target.FusionPlayerId == echo.PlayerId
                    : OwnsSource(target, source);
                if (!matched) continue;
                // An ambiguous match yields no owner at all rather than the first one found.
                if (owner != null && !ReferenceEquals(owner, target)) return null;
                owner = target;
            }
            catch (Exception) { return null; }
        }
        return owner;
    }

    /// <summary>
    /// A source counts as owned if it sits under the player's root, or if an active footstep
    /// component under that root plays through it.
    /// </summary>
    private static bool OwnsSource(PlayerTarget target, AudioSource source)
    {
        if (source == null) return false;
        if (UnderRoot(source.transform, target.Root)) return true;
        foreach (FootstepSFX footstep in target.Footsteps)
        {
            if (footstep != null && footstep.isActiveAndEnabled &&
                UnderRoot(footstep.transform, target.Root) && footstep.source == source) return true;
        }
        return false;
    }

    /// <summary>False means an identity check said this is explicitly not a player.</summary>
    internal bool ContainsPlayerTransform(Transform transform, out PlayerTarget owner)
    {
        owner = null;
        if (transform == null) return false;
        foreach (PlayerTarget target in _targets)
        {
            try { if (target.Alive && UnderRoot(transform, target.Root)) { owner = target; return true; } }
            catch (Exception) { /* stale player; fail conservative */ }
        }
        // A transform outside every tracked root still counts as a player when any parent carries
        // a RigManager, but owner stays null in that case.
        return transform.GetComponentInParent<RigManager>() != null;
    }

    private static bool UnderRoot(Transform transform, Transform root)
    {
        // True for the root itself as well as for any of its descendants.
        return transform != null && root != null && (transform == root || transform.IsChildOf(root));
    }

    /// <summary>Only successful requested members are cached, preserving metadata-failure retry.</summary>
    private void Bind()
    {
        // If no loaded assembly has this name, nothing is assigned and Refresh will try again on
        // its next pass.
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly.GetName().Name != "LabFusion") continue;
            // Passing true makes GetType throw when a type is missing, so a partial bind ends
            // before _players is set.
            Type entity = assembly.GetType("LabFusion.Entities.NetworkPlayer", true)!;
            Type pid = assembly.GetType("LabFusion.Player.PlayerID", true)!;
            Type refs = assembly.GetType("LabFusion.Entities.RigRefs", true)!;
            _id = Property(entity, "PlayerID");
            _smallId = Property(pid, "SmallID"); _isMe = Property(pid, "IsMe"); _validId = Property(pid, "IsValid");
            _hasRig = Property(entity, "HasRig"); _forceHide = Property(entity, "ForceHide"); _refs = Property(entity, "RigRefs");
            _rigManager = Property(refs, "RigManager"); _head = Property(refs, "Head");
            _players = entity.GetField("Players", BindingFlags.Static | BindingFlags.Public) ?? throw new MissingFieldException(entity.FullName, "Players");
            return;
        }
    }
    /// <summary>
    /// Throws instead of returning null, so a missing property aborts Bind rather than leaving a
    /// null handle behind.
    /// </summary>
    private static PropertyInfo Property(Type type, string name) => type.GetProperty(name) ?? throw new MissingMemberException(type.FullName, name);
    /// <summary>
    /// Zeroing _nextRefresh lets the next Refresh call run immediately.
    /// </summary>
    internal void Reset() { _targets.Clear(); _cache.Clear(); _seen.Clear(); _removed.Clear(); _nextRefresh = 0; }
}
