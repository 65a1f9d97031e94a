using UnityEngine;

namespace Echolocation;

/// <summary>
/// Scales remote voice sources by their coverage gain, so voices are audible only near live dots,
/// and gives each source its own volume back once it is no longer scoped.
/// </summary>
internal sealed class VoicePlaybackScope
{
    private readonly Dictionary<int, (AudioSource Source, ScopedVolume Volume)> _sources = new();
    private readonly HashSet<int> _seen = new();
    private readonly List<int> _ended = new();

    /// <summary>
    /// Starts a pass; sources not applied or kept before End are restored.
    /// </summary>
    internal void Begin() => _seen.Clear();

    /// <summary>
    /// Sets the source's volume to its own volume times the gain and returns the volume now applied.
    /// </summary>
    internal float Apply(AudioSource source, float gain)
    {
        int id = source.GetInstanceID();
        if (!_sources.TryGetValue(id, out var scoped) || scoped.Source != source)
            _sources[id] = scoped = (source, new ScopedVolume());
        _seen.Add(id);
        source.volume = scoped.Volume.Apply(source.volume, gain);
        return source.volume;
    }

    /// <summary>
    /// Marks a scoped source as seen this pass without touching its volume.
    /// </summary>
    internal void Keep(AudioSource source) => _seen.Add(source.GetInstanceID());

    internal void End()
    {
        _ended.Clear();
        foreach (var pair in _sources)
            if (!_seen.Contains(pair.Key)) _ended.Add(pair.Key);
        foreach (int id in _ended) Restore(id);
    }

    internal void Reset()
    {
        _ended.Clear();
        _ended.AddRange(_sources.Keys);
        foreach (int id in _ended) Restore(id);
        _seen.Clear();
    }

    private void Restore(int id)
    {
        var (source, volume) = _sources[id];
        _sources.Remove(id);
        // A destroyed source has nothing left to restore.
        if (source != null) source.volume = volume.Restore(source.volume);
    }
}
