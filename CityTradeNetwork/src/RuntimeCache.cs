/*
 * Bounded cache whose entries are stamped with an hour value. TryGet counts hits and misses and
 * rejects entries whose stamp is not within the caller's age window. Put evicts the
 * earliest-inserted key once capacity is reached, a first-in-first-out order that lookups do not
 * refresh.
 */
using System;
using System.Collections.Generic;

namespace CityTradeNetwork
{
    internal sealed class RuntimeCache<TKey, TValue>
    {
        private readonly Dictionary<TKey, Entry> _entries = new Dictionary<TKey, Entry>();
        private readonly Queue<TKey> _order = new Queue<TKey>();
        private readonly int _capacity;
        internal long Hits, Misses;
        internal int Count { get { return _entries.Count; } }

        internal RuntimeCache(int capacity)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException("capacity");
            _capacity = capacity;
        }

        internal bool TryGet(TKey key, double hour, double age, out TValue value)
        {
            Entry entry;
            // A stamp later than the query hour counts as a miss. For example, stored at hour 10
            // with age 2: a lookup at 11.5 hits, and at 12 misses.
            if (_entries.TryGetValue(key, out entry) && hour >= entry.Hour && hour - entry.Hour < age)
            {
                Hits++; value = entry.Value; return true;
            }
            Misses++; value = default(TValue); return false;
        }

        internal void Put(TKey key, TValue value, double hour)
        {
            // Overwriting an existing key refreshes its value and stamp but keeps its original
            // queue position, so it can still be evicted first.
            if (!_entries.ContainsKey(key))
            {
                if (_entries.Count >= _capacity) _entries.Remove(_order.Dequeue());
                _order.Enqueue(key);
            }
            _entries[key] = new Entry { Value = value, Hour = hour };
        }

        internal void Clear() { _entries.Clear(); _order.Clear(); }

        private sealed class Entry { internal TValue Value; internal double Hour; }
    }
}
