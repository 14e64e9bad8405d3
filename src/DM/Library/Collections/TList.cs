using System.Collections;
using System.Collections.Generic;

namespace DM.Library.Collections.Threaded
{
    /// <summary>
    /// A list guarded by one lock. Enumeration runs over a snapshot, so the list may change while
    /// a caller walks it.
    /// </summary>
    public class TList<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();

        public int Count { get { lock (_items) return _items.Count; } }

        public void Add(T item) { lock (_items) _items.Add(item); }

        public void AddRange(IEnumerable<T> items) { lock (_items) _items.AddRange(items); }

        public bool Remove(T item) { lock (_items) return _items.Remove(item); }

        public void RemoveAt(int index) { lock (_items) _items.RemoveAt(index); }

        public void Clear() { lock (_items) _items.Clear(); }

        public IEnumerator<T> GetEnumerator()
        {
            List<T> snapshot;
            lock (_items) snapshot = new List<T>(_items);
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
