/*
 * Holds at most a fixed number of int-keyed values, evicting the least recently used one when a
 * new key arrives at capacity. A dictionary maps each key to its node in a linked list whose front
 * is the most recently used entry and whose back is the oldest, so lookups and reordering need no
 * scan.
 */
using System;
using System.Collections.Generic;

namespace Analysis;

/// <summary>
/// 有界 LRU キャッシュ。最大件数を超えると最も古いエントリを破棄する。
/// </summary>
/// <remarks>
/// 単一スレッド使用を前提とするため、ロックは行わない。
/// </remarks>
internal sealed class LruCache<TValue> where TValue : class
{
    private readonly int _maxEntries;
    private readonly Dictionary<int, LinkedListNode<KeyValuePair<int, TValue>>> _map = new();
    private readonly LinkedList<KeyValuePair<int, TValue>> _lru = new();

    public LruCache(int maxEntries)
    {
        // At least one slot is required, so when Put evicts, the list is nonempty and its last
        // node exists.
        if (maxEntries < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxEntries), maxEntries, string.Empty);
        }

        _maxEntries = maxEntries;
    }

    /// <summary>現在のエントリ件数。</summary>
    public int GetCount() => _map.Count;

    /// <summary>
    /// キーが存在すれば値を返し、その項目を最新（MRU）位置へ移動する。
    /// </summary>
    public bool TryGet(int key, out TValue value)
    {
        // A hit moves the node to the front, which protects it from the next eviction.
        if (_map.TryGetValue(key, out LinkedListNode<KeyValuePair<int, TValue>>? node))
        {
            _lru.Remove(node);
            _lru.AddFirst(node);
            value = node.Value.Value;
            return true;
        }

        value = default!;
        return false;
    }

    /// <summary>すべてのエントリを破棄する。</summary>
    public void Clear()
    {
        _map.Clear();
        _lru.Clear();
    }

    /// <summary>
    /// キーと値を登録し、置き換えまたは上限超過で破棄した値を <paramref name="evicted"/> に返す。
    /// </summary>
    public void Put(int key, TValue value, out TValue? evicted)
    {
        evicted = default;
        // Replacing a key returns its old value as evicted and leaves the count unchanged.
        if (_map.TryGetValue(key, out LinkedListNode<KeyValuePair<int, TValue>>? existing))
        {
            _lru.Remove(existing);
            _map.Remove(key);
            evicted = existing.Value.Value;
        }
        else if (_map.Count >= _maxEntries)
        {
            // Eviction only happens for a new key at capacity; e.g. with limit 2, Put 1, Put 2,
            // TryGet 1, then Put 3 evicts the value for 2, because TryGet moved 1 to the front.
            LinkedListNode<KeyValuePair<int, TValue>>? oldest = _lru.Last;
            _lru.RemoveLast();
            _map.Remove(oldest!.Value.Key);
            evicted = oldest.Value.Value;
        }

        LinkedListNode<KeyValuePair<int, TValue>> newNode = new(new KeyValuePair<int, TValue>(key, value));
        _lru.AddFirst(newNode);
        // The dictionary and the list are updated together so they always hold the same keys.
        _map[key] = newNode;
    }
}
