/*
 * Keeps a small set of decoded bitmaps, keyed by path without regard to case, and discards the
 * least recently used one once there are more than the capacity. `_items` holds the bitmaps and
 * `_order` holds their keys, most recently used first. Both `TryGet` and `Add` move a key to the
 * front. The cache owns every bitmap it holds: it disposes each one it replaces, evicts or clears.
 */
using System.Drawing;

namespace CPod.App;

/// <summary>
/// A few decoded previews, keyed by the file they came from.
/// </summary>
public sealed class PreviewCache : IDisposable
{
    private readonly int _capacity;
    private readonly Dictionary<string, Bitmap> _items = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<string> _order = new();

    public PreviewCache(int capacity = 24) => _capacity = capacity;

    public bool TryGet(string key, out Bitmap? bitmap)
    {
        if (_items.TryGetValue(key, out var found))
        {
            // `Remove` scans the list by value. Moving the key to the front marks it as the
            // newest, so it is the last to be evicted.
            _order.Remove(key);
            _order.AddFirst(key);
            bitmap = found;
            return true;
        }
        bitmap = null;
        return false;
    }

    public void Add(string key, Bitmap bitmap)
    {
        if (_items.ContainsKey(key))
        {
            _items[key].Dispose();
            _items[key] = bitmap;
            _order.Remove(key);
            _order.AddFirst(key);
            return;
        }

        _items[key] = bitmap;
        _order.AddFirst(key);

        // With capacity 24, adding a 25th key disposes whichever key sits at the tail.
        while (_order.Count > _capacity)
        {
            var oldest = _order.Last!.Value;
            _order.RemoveLast();
            if (_items.Remove(oldest, out var evicted)) evicted.Dispose();
        }
    }

    /// <summary>
    /// Matches by reference, not by pixels.
    /// </summary>
    public bool Contains(Image bitmap) => _items.Values.Any(b => ReferenceEquals(b, bitmap));

    public void Clear()
    {
        foreach (var bitmap in _items.Values) bitmap.Dispose();
        _items.Clear();
        _order.Clear();
    }

    public void Dispose() => Clear();
}
