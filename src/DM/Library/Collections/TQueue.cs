using System.Collections;
using System.Collections.Generic;

namespace DM.Library.Collections.Threaded
{
    /// <summary>A first-in first-out queue guarded by one lock; enumeration runs over a snapshot.</summary>
    public class TQueue<T> : IEnumerable<T>
    {
        private readonly Queue<T> _items = new Queue<T>();

        public int Count { get { lock (_items) return _items.Count; } }

        public void Enqueue(T item) { lock (_items) _items.Enqueue(item); }

        public void EnqueueAll(IEnumerable<T> items)
        {
            lock (_items)
            {
                foreach (var item in items) _items.Enqueue(item);
            }
        }

        /// <summary>Throws InvalidOperationException when the queue is empty.</summary>
        public T Dequeue() { lock (_items) return _items.Dequeue(); }

        public T Peek() { lock (_items) return _items.Peek(); }

        /// <summary>Empties the queue and returns what it held, in order.</summary>
        public List<T> DequeueAll()
        {
            lock (_items)
            {
                var all = new List<T>(_items);
                _items.Clear();
                return all;
            }
        }

        public T[] ToArray() { lock (_items) return _items.ToArray(); }

        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)ToArray()).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
