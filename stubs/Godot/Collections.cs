// Stands in for Godot.Collections: Dictionary (insertion-ordered, Variant keys), Array and the typed Array<T>.
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections;

public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
{
    readonly List<Variant> keys = new();
    readonly Dictionary<Variant, Variant> map = new();

    public Variant this[Variant key]
    {
        get => map.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"The given key '{key}' was not present in the dictionary.");
        set
        {
            if (!map.ContainsKey(key)) keys.Add(key);
            map[key] = value;
        }
    }

    public int Count => keys.Count;
    public ICollection<Variant> Keys => keys.ToArray();
    public bool ContainsKey(Variant key) => map.ContainsKey(key);

    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator()
    {
        foreach (var k in keys.ToArray()) yield return new(k, map[k]);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Array : IEnumerable<Variant>
{
    readonly List<Variant> items = new();

    public Variant this[int index] { get => items[index]; set => items[index] = value; }
    public int Count => items.Count;
    internal void Add(Variant item) => items.Add(item);
    public IEnumerator<Variant> GetEnumerator()
    {
        for (int i = 0; i < items.Count; i++) yield return items[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Array<T> : IEnumerable<T>
{
    readonly List<T> items = new();

    public T this[int index] { get => items[index]; set => items[index] = value; }
    public int Count => items.Count;
    public void Add(T item) => items.Add(item);
    public void Clear() => items.Clear();
    public bool Contains(T item) => items.Contains(item);
    public bool Remove(T item) => items.Remove(item);
    public IEnumerator<T> GetEnumerator()
    {
        for (int i = 0; i < items.Count; i++) yield return items[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
