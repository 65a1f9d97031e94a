namespace Echolocation;

/// <summary>
/// Fixed-capacity ring of timed entries. When full, a new entry overwrites the oldest.
/// </summary>
internal sealed class TimedHistory<T>
{
    private readonly T[] _items;
    private readonly float[] _births;
    private readonly float[] _lifetimes;
    private int _next;

    internal TimedHistory(int capacity)
    {
        _items = new T[capacity];
        _births = new float[capacity];
        _lifetimes = new float[capacity];
    }

    /// <summary>
    /// Stored entries, expired ones included, up to the capacity.
    /// </summary>
    internal int Count { get; private set; }

    /// <summary>
    /// A non-finite time or a lifetime that is zero, negative or non-finite is dropped.
    /// </summary>
    internal void Add(T item, float now, float lifetime)
    {
        if (!float.IsFinite(now) || !float.IsFinite(lifetime) || lifetime <= 0f) return;
        _items[_next] = item;
        _births[_next] = now;
        _lifetimes[_next] = lifetime;
        _next = (_next + 1) % _items.Length;
        Count = Math.Min(Count + 1, _items.Length);
    }

    /// <summary>
    /// Order 0 is the newest entry. False once the entry has expired or is not yet born; alpha
    /// falls linearly from 1 at birth to 0 at the end of its lifetime, e.g. 0.25 at three quarters.
    /// </summary>
    internal bool TryGetNewest(int order, float now, out T item, out float alpha)
    {
        item = default;
        alpha = 0f;
        if (order < 0 || order >= Count || !float.IsFinite(now)) return false;
        int slot = (_next - 1 - order + _items.Length) % _items.Length;
        float age = now - _births[slot];
        if (age < 0f || age >= _lifetimes[slot]) return false;
        item = _items[slot];
        alpha = 1f - age / _lifetimes[slot];
        return true;
    }

    internal void Clear()
    {
        Array.Clear(_items, 0, _items.Length);
        Count = 0;
        _next = 0;
    }
}
