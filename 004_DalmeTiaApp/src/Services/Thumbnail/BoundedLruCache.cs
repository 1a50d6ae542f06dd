/*
 * A single lock guards the map, the recency list and the byte total together. The head of _order
 * is the most recently used entry and the tail is the next to be evicted. TryGet and Set both move
 * a hit to the head, but only inserting a new key runs eviction. Sizes are recomputed through
 * sizeOf on both insert and removal, so _bytes stays accurate only while sizeOf returns the same
 * number for the same value each time.
 */
using System.Collections.Generic;

namespace DalmeTia.App.Services.Thumbnail;

/// <summary>
/// 线程安全的有界 LRU 缓存（条目 + 字节双重界限）：
/// <para>1. 条目数上限：<c>_capacity</c>；</para>
/// <para>2. 近似字节总量上限：<c>_maxBytes</c> + <c>sizeOf</c> 估算器；</para>
/// <para>使用 LinkedList + Dictionary 实现 O(1) 的取出与淘汰。</para>
/// </summary>
internal sealed class BoundedLruCache<TKey, TValue> where TKey : notnull
{
    private readonly int _capacity;
    private readonly long _maxBytes;
    private readonly System.Func<TValue, long>? _sizeOf;
    private readonly Dictionary<TKey, LinkedListNode<Entry>> _map;
    private readonly LinkedList<Entry> _order = new();
    private readonly object _gate = new();
    private long _bytes;

    /// <summary>
    /// 构造有界 LRU 缓存。<paramref name="maxBytes"/> 与 <paramref name="sizeOf"/> 同时提供时启用字节上限逐出；
    /// 否则仅按条目数上限逐出。
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">容量 ≤ 0。</exception>
    public BoundedLruCache(int capacity, long maxBytes = long.MaxValue, System.Func<TValue, long>? sizeOf = null)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
        // A maxBytes of zero or less is treated as no byte limit.
        _maxBytes = maxBytes > 0 ? maxBytes : long.MaxValue;
        _sizeOf = sizeOf;
        _map = new Dictionary<TKey, LinkedListNode<Entry>>(capacity);
    }

    /// <summary>
    /// Without sizeOf every value counts as 0, so only the entry count can trigger eviction;
    /// negative estimates are also counted as 0.
    /// </summary>
    private long SizeOf(TValue value) => _sizeOf is null ? 0L : System.Math.Max(0, _sizeOf(value));

    /// <summary>当前条目数。</summary>
    public int Count
    {
        get { lock (_gate) { return _map.Count; } }
    }

    /// <summary>尝试读取；命中则提升为最近使用。</summary>
    public bool TryGet(TKey key, out TValue value)
    {
        lock (_gate)
        {
            if (_map.TryGetValue(key, out var node))
            {
                _order.Remove(node);
                _order.AddFirst(node);
                value = node.Value.Value;
                return true;
            }

            // On a miss, value is the type's default and should not be used.
            value = default!;
            return false;
        }
    }

    /// <summary>写入；若超容量/字节上限则淘汰最久未使用的条目。</summary>
    public void Set(TKey key, TValue value)
    {
        lock (_gate)
        {
            if (_map.TryGetValue(key, out var existing))
            {
                _order.Remove(existing);
                _order.AddFirst(existing);
                _bytes -= SizeOf(existing.Value.Value);
                // Entry is an immutable struct, so it is replaced whole while the node keeps its
                // place at the head.
                existing.Value = new Entry(key, value);
                _bytes += SizeOf(value);
                // Replacing an existing key returns before the eviction loop, so a larger
                // replacement can leave _bytes above _maxBytes until the next new key is inserted.
                return;
            }

            var node = new LinkedListNode<Entry>(new Entry(key, value));
            _map[key] = node;
            _order.AddFirst(node);
            _bytes += SizeOf(value);

            // 双重界限：超条目数 或 超字节上限，均从 LRU 尾端逐出直至回到界内。
            while ((_map.Count > _capacity || _bytes > _maxBytes) && _order.Last is not null)
            {
                var lru = _order.Last;
                _order.Remove(lru);
                _map.Remove(lru.Value.Key);
                _bytes -= SizeOf(lru.Value.Value);
            }
        }
    }

    /// <summary>清空全部条目。</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _map.Clear();
            _order.Clear();
            _bytes = 0;
        }
    }

    /// <summary>近似总字节数。</summary>
    public long EstimatedBytes
    {
        get { lock (_gate) { return _bytes; } }
    }

    private readonly record struct Entry(TKey Key, TValue Value);
}
