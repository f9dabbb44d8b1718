using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// This class is a wrapper around <see cref="HashSet{T}"/> that implements <see cref="INotifyPropertyChanged"/>.
    /// It is useful in Windows Presentation Foundation (WPF) since it is able to raise notification to indicate
    /// that the items of the list or its count have been changed.
    /// </summary>
    /// <typeparam name="T">The type of elements in the hash set.</typeparam>
    public class ObservableSet<T> : ISet<T>, INotifyPropertyChanged
    {
        /// <summary>
        /// The wrapped set is never exposed, so every change has to go through this class, which is
        /// what lets it raise notifications.
        /// </summary>
        private readonly HashSet<T> _inner;

        /// <summary>
        /// Initializes a new instance of the <see cref="ObservableSet{T}"/> class.
        /// </summary>
        public ObservableSet()
        {
            _inner = new HashSet<T>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ObservableSet{T}"/> class that uses a specified comparer to set the values.
        /// </summary>
        /// <param name="comparer">The <see cref="IEqualityComparer{T}"/> used by the Set to generate the hash code of the items.</param>
        public ObservableSet(IEqualityComparer<T> comparer)
        {
            _inner = new HashSet<T>(comparer);
        }

        /// <summary>
        /// Gets the number of elements contained in the <see cref="ObservableSet{T}"/>.
        /// </summary>
        /// <value>The number of elements contained in the <see cref="ObservableSet{T}"/>.</value>
        public int Count => _inner.Count;

        /// <summary>
        /// Adds the specified element to a set.
        /// </summary>
        /// <param name="item">The element to add to the set.</param>
        /// <returns><c>true</c> if the element is added to the set; <c>false</c> if the element is already present.</returns>
        public virtual bool Add(T item)
        {
            // Notifies only when the item was actually added; adding a duplicate changes nothing
            // and raises no event.
            bool result = _inner.Add(item);
            if (result)
            {
                OnCollectionChanged();
            }
            return result;
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public virtual void Clear()
        {
            // Clearing an already empty set raises no event.
            if (_inner.Count != 0)
            {
                _inner.Clear();
                OnCollectionChanged();
            }
        }

        /// <summary>
        /// Removes the specified item from this set.
        /// </summary>
        /// <param name="item">The item to remove from the set</param>
        /// <returns><c>true</c> if the item is successfully found and removed from set; otherwise, <c>false</c>. This method returns <c>false</c> if item is not found in set.</returns>
        public virtual bool Remove(T item)
        {
            bool result = _inner.Remove(item);
            if (result)
            {
                OnCollectionChanged();
            }
            return result;
        }

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event for the count and the items of the set.
        /// </summary>
        protected virtual void OnCollectionChanged()
        {
            // WPF bindings treat "Item[]" as a change to the indexer, so bound views reload the
            // items as well as the count.
            OnPropertyChanged(nameof(Count));
            OnPropertyChanged("Item[]");
        }

        /// <summary>
        /// Determines whether the current set contains the specified element.
        /// </summary>
        /// <param name="item">The element to locate in the current set.</param>
        /// <returns><c>true</c> if the set contains the specified element; otherwise, <c>false</c>.</returns>
        public virtual bool Contains(T item)
        {
            return _inner.Contains(item);
        }

        /// <summary>
        /// Copies the elements of the HashSet(Of T) object to an array.
        /// </summary>
        /// <param name="array">The one-dimensional Array that is the destination of the elements copied from the current set.</param>
        /// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
        public virtual void CopyTo(T[] array, int arrayIndex)
        {
            _inner.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removes all elements in the specified collection from the current set.
        /// </summary>
        /// <param name="other">The collection of items to remove from the current set.</param>
        public virtual void ExceptWith(IEnumerable<T> other)
        {
            // Unlike Add and Remove, this always notifies, even when other is empty or nothing was
            // removed.
            _inner.ExceptWith(other);
            OnCollectionChanged();
        }

        /// <summary>
        /// Returns an <see cref="HashSet{T}.Enumerator"/> object that can be used for iterate through the current HashSet(Of T).
        /// </summary>
        /// <returns>An <see cref="HashSet{T}.Enumerator"/> object that can be used for iterate through the current HashSet(Of T).</returns>
        public virtual IEnumerator<T> GetEnumerator()
        {
            // The enumerator comes from the wrapped set and becomes invalid if the set changes
            // during enumeration.
            return _inner.GetEnumerator();
        }

        /// <summary>
        /// Modifies the current set so that it contains only elements that are also in a specified collection.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        public virtual void IntersectWith(IEnumerable<T> other)
        {
            // Always notifies, whether or not any element was dropped.
            _inner.IntersectWith(other);
            OnCollectionChanged();
        }

        /// <summary>
        /// Determines whether the current set is a proper (strict) subset of a specified collection.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        /// <returns><c>true</c> if the current set is a proper subset of other; otherwise, <c>false</c>.</returns>
        public virtual bool IsProperSubsetOf(IEnumerable<T> other)
        {
            return _inner.IsProperSubsetOf(other);
        }

        /// <summary>
        /// Determines whether the current set is a proper (strict) superset of a specified collection.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        /// <returns><c>true</c> if the current set is a proper superset of other; otherwise, <c>false</c>.</returns>
        public virtual bool IsProperSupersetOf(IEnumerable<T> other)
        {
            return _inner.IsProperSupersetOf(other);
        }

        /// <summary>
        /// Determines whether a set is a subset of a specified collection.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        /// <returns><c>true</c> if the current set is a subset of other; otherwise, <c>false</c>.</returns>
        public virtual bool IsSubsetOf(IEnumerable<T> other)
        {
            return _inner.IsSubsetOf(other);
        }

        /// <summary>
        /// Determines whether the current set is a superset of a specified collection.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        /// <returns><c>true</c> if the current set is a superset of other; otherwise, <c>false</c>.</returns>
        public virtual bool IsSupersetOf(IEnumerable<T> other)
        {
            return _inner.IsSupersetOf(other);
        }

        /// <summary>
        /// Determines whether the current set overlaps with the specified collection.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        /// <returns><c>true</c> if the current set and other share at least one common element; otherwise, <c>false</c>.</returns>
        public virtual bool Overlaps(IEnumerable<T> other)
        {
            return _inner.Overlaps(other);
        }

        /// <summary>
        /// Determines whether the current set and the specified collection contain the same elements.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        /// <returns><c>true</c> if the current set is equal to other; otherwise, <c>false</c>.</returns>
        public virtual bool SetEquals(IEnumerable<T> other)
        {
            return _inner.SetEquals(other);
        }

        /// <summary>
        /// Modifies the current set so that it contains only elements that are present either in the current set or in the specified collection, but not both.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        public virtual void SymmetricExceptWith(IEnumerable<T> other)
        {
            // Always notifies, even when the set ends up with the same contents.
            _inner.SymmetricExceptWith(other);
            OnCollectionChanged();
        }

        /// <summary>
        /// Modifies the current set so that it contains all elements that are present in either the current set or the specified collection.
        /// </summary>
        /// <param name="other">The collection to compare to the current set.</param>
        public virtual void UnionWith(IEnumerable<T> other)
        {
            // Always notifies, even when every element of other was already present.
            _inner.UnionWith(other);
            OnCollectionChanged();
        }

        #region INotifyPropertyChanged Members
        
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Both callers pass explicit names; CallerMemberName only fills in the calling member when
        /// the argument is omitted.
        /// </summary>
        void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }
        
        /// <summary>
        /// Raises the <see cref="PropertyChanged" /> event with the provided arguments.
        /// </summary>
        /// <param name="e">Arguments of the event being raised.</param>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // The null-conditional reads the handler once, so an unsubscribe on another thread
            // cannot cause a null call here.
            PropertyChanged?.Invoke(this, e);
        }
        
        #endregion
        
        #region ISet<T> Members

        /// <summary>
        /// Reports whatever the wrapped set reports; the set itself is always writable through this
        /// class.
        /// </summary>
        bool ICollection<T>.IsReadOnly => ((ICollection<T>)_inner).IsReadOnly;

        /// <summary>
        /// Goes through the virtual Add so that overrides and notifications also apply to callers
        /// using ICollection&lt;T&gt;.
        /// </summary>
        void ICollection<T>.Add(T item)
        {
            Add(item);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

    }
}
