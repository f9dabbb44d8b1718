using System.Collections;
using System.Collections.Generic;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// A thread-safe list. Enumeration runs over a snapshot.
    /// </summary>
    public class ConcurrentList<T> : IReadOnlyList<T>
    {
        private readonly List<T> _list = new List<T>();

        public int Count
        {
            get
            {
                lock (_list)
                {
                    return _list.Count;
                }
            }
        }

        public T this[int index]
        {
            get
            {
                lock (_list)
                {
                    return _list[index];
                }
            }
        }

        public void Add(T item)
        {
            lock (_list)
            {
                _list.Add(item);
            }
        }

        public void AddRange(IEnumerable<T> items)
        {
            lock (_list)
            {
                _list.AddRange(items);
            }
        }

        public bool Remove(T item)
        {
            lock (_list)
            {
                return _list.Remove(item);
            }
        }

        /// <summary>
        /// A copy of the items; with <paramref name="clear"/> the list is emptied in the same lock.
        /// </summary>
        public List<T> ToList(bool clear)
        {
            lock (_list)
            {
                var list = new List<T>(_list);
                if (clear)
                {
                    _list.Clear();
                }
                return list;
            }
        }

        /// <summary>
        /// A copy of the items; with <paramref name="clear"/> the list is emptied in the same lock.
        /// </summary>
        public T[] ToArray(bool clear)
        {
            lock (_list)
            {
                var array = _list.ToArray();
                if (clear)
                {
                    _list.Clear();
                }
                return array;
            }
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)ToArray(false)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
