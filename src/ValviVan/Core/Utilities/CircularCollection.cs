using System;
using System.Collections;
using System.Collections.Generic;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// A fixed-capacity collection that drops its oldest item when full. Enumerates from oldest to newest. Not thread-safe.
    /// </summary>
    public class CircularCollection<T> : IReadOnlyCollection<T>
    {
        private readonly T[] _items;
        private int _start;

        public CircularCollection(int capacity)
        {
            if (capacity <= 0)
                throw new ArgumentOutOfRangeException(nameof(capacity));

            _items = new T[capacity];
        }

        public int Count { get; private set; }

        /// <summary>
        /// Adds the item and returns the oldest item it evicted, or the default value if the collection wasn't full.
        /// </summary>
        public T Add(T item)
        {
            if (Count < _items.Length)
            {
                _items[(_start + Count) % _items.Length] = item;
                Count++;
                return default;
            }

            var evicted = _items[_start];
            _items[_start] = item;
            _start = (_start + 1) % _items.Length;
            return evicted;
        }

        public void Clear()
        {
            Array.Clear(_items, 0, _items.Length);
            _start = 0;
            Count = 0;
        }

        /// <summary>
        /// Enumerates from newest to oldest.
        /// </summary>
        public IEnumerable<T> ReverseEnumerate()
        {
            for (int i = Count - 1; i >= 0; i--)
            {
                yield return _items[(_start + i) % _items.Length];
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
            {
                yield return _items[(_start + i) % _items.Length];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
