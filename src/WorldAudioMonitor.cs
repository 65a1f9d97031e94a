using Il2CppSLZ.Marrow.Audio;
using UnityEngine;

namespace Echolocation;

/// <summary>
/// Notices playbacks that start on the game's pooled AudioPlayers and hands each started, playing
/// source on once, so impact and gun sounds are heard the frame they begin.
/// </summary>
internal sealed class WorldAudioMonitor : IDisposable
{
    private const int MaximumPlayers = 256;
    private const float DiscoveryInterval = 1f;
    private readonly Action<AudioSource> _register;
    private readonly Action<string> _warning;
    private readonly List<Watched> _players = new(MaximumPlayers);
    private readonly Dictionary<int, Watched> _byId = new(MaximumPlayers);
    private float _nextDiscovery, _nextWarning;
    private int _started;
    private bool _complete;

    internal WorldAudioMonitor(Action<AudioSource> register, Action<string> warning)
    {
        _register = register;
        _warning = warning;
    }

    internal string Status => _complete
        ? $"watching {_players.Count} pooled players; started playbacks={_started}"
        : $"pooled players not found yet or over {MaximumPlayers}; started playbacks={_started}";

    /// <summary>
    /// A playback starts when a player takes a new ID or its source goes from silent to playing.
    /// A player first seen by discovery only sets the baseline, so a sound already playing then is
    /// not reported.
    /// </summary>
    internal void Tick(float now)
    {
        if (!float.IsFinite(now)) return;
        if (now >= _nextDiscovery) Discover(now);
        foreach (Watched watched in _players)
        {
            try
            {
                AudioPlayer player = watched.Player;
                AudioSource source = player != null ? player.source : null;
                bool playing = source != null && source.isPlaying;
                bool started = player != null && !player.IsDespawned && playing
                    && (player.ID != watched.Id || !watched.Playing);
                watched.Playing = playing;
                if (player != null) watched.Id = player.ID;
                if (!started) continue;
                _started++;
                _register(source);
            }
            catch (Exception ex)
            {
                if (now >= _nextWarning)
                {
                    _nextWarning = now + 10f;
                    _warning("Pooled audio player unavailable: " + ex.GetType().Name);
                }
            }
        }
    }

    /// <summary>
    /// Rediscovers players at most once a second. More than 256 leaves the last list in place and
    /// discovery incomplete until the next pass.
    /// </summary>
    private void Discover(float now)
    {
        _nextDiscovery = now + DiscoveryInterval;
        var found = UnityEngine.Object.FindObjectsOfType<AudioPlayer>();
        _complete = found.Length <= MaximumPlayers;
        if (!_complete) return;
        _players.Clear();
        foreach (AudioPlayer player in found)
        {
            if (player == null) continue;
            int id = player.GetInstanceID();
            if (!_byId.TryGetValue(id, out Watched watched) || watched.Player != player)
            {
                AudioSource source = player.source;
                watched = new Watched { Player = player, Id = player.ID, Playing = source != null && source.isPlaying };
            }
            _players.Add(watched);
        }
        _byId.Clear();
        foreach (Watched watched in _players) _byId[watched.Player.GetInstanceID()] = watched;
    }

    internal void Reset()
    {
        _players.Clear();
        _byId.Clear();
        _nextDiscovery = 0f;
        _started = 0;
        _complete = false;
    }

    public void Dispose() => Reset();

    private sealed class Watched
    {
        internal AudioPlayer Player;
        internal int Id;
        internal bool Playing;
    }
}
