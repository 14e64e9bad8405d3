/*
 * Wraps a Dictionary so that each member holds a lock on the inner dictionary for one call. A
 * ContainsKey followed by the indexer is two locked calls, so another thread may remove the key in
 * between.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DM.Library.Collections.Threaded
{
    /// <summary>
    /// A dictionary guarded by one lock. The indexer throws KeyNotFoundException for a missing key;
    /// Values and enumeration return snapshots.
    /// </summary>
    public class TDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        /// <summary>
        /// This is both the store and the lock for every member. The instance itself is never
        /// returned, so outside code cannot take the same lock.
        /// </summary>
        private readonly Dictionary<TKey, TValue> _items = new Dictionary<TKey, TValue>();

        public TValue this[TKey key]
        {
            get { lock (_items) return _items[key]; }
            set { lock (_items) _items[key] = value; }
        }

        public int Count { get { lock (_items) return _items.Count; } }

        public bool ContainsKey(TKey key) { lock (_items) return _items.ContainsKey(key); }

        public bool Remove(TKey key) { lock (_items) return _items.Remove(key); }

        public void Clear() { lock (_items) _items.Clear(); }

        public List<TValue> Values { get { lock (_items) return _items.Values.ToList(); } }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            List<KeyValuePair<TKey, TValue>> snapshot;
            // The pairs are copied under the lock and walked outside it, so a caller's foreach
            // neither blocks writers nor breaks when the dictionary changes.
            lock (_items) snapshot = _items.ToList();
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
