/*
 * Wraps a property store so its values can be read and written through IDictionary<PropertyKey,
 * object>. Each read goes straight to the store, and each immediate write is followed by a Commit.
 * IEditableObject adds a batch mode: between BeginEdit and EndEdit, adds, removes and clears are
 * only queued, then EndEdit replays them in order and commits once, while CancelEdit drops the
 * queue. Reads never consult that queue, so queued changes stay invisible until EndEdit. A null
 * store makes the dictionary empty and read-only, and GetService hands back the underlying store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using ValviVan.Core;
using ValviVan.Core.WindowsPropertySystem;

namespace ShellN
{
    /// <summary>
    /// Provide a read-write dictionary interface to access <see cref="IPropertyStore"/> values.
    /// </summary>
    internal class PropertyStoreDictionary : IDictionary<PropertyKey, object>, IEditableObject, System.IServiceProvider
    {
        /// <summary>
        /// HRESULT handed to Marshal.ThrowExceptionForHR when a write or commit is attempted
        /// without a store.
        /// </summary>
        private const int STG_E_ACCESSDENIED = unchecked((int)0x80030005);

        private readonly IPropertyStore _ps;
        /// <summary>
        /// Non-null only during an edit session. It holds pending (key, value) writes in call
        /// order, with Type.Missing as the value for a removal.
        /// </summary>
        private List<Tuple<PropertyKey, object>> _edited;

        public PropertyStoreDictionary(IPropertyStore ps)
        {
            _ps = ps;
        }

        public int Count
        {
            get
            {
                if (_ps == null) return 0;
                _ps.GetCount(out int count);
                return count;
            }
        }

        /// <summary>
        /// Writable exactly when a store was supplied.
        /// </summary>
        public bool IsReadOnly => _ps == null;

        public ICollection<PropertyKey> Keys => KeysList;

        private IList<PropertyKey> KeysList
        {
            get
            {
                int count = Count;
                var list = new List<PropertyKey>(count);
                for (int i = 0; i < count; i++)
                {
                    _ps.GetAt(i, out var key);
                    list.Add(key);
                }
                return list;
            }
        }

        public ICollection<object> Values => ValuesList;

        private IList<object> ValuesList
        {
            get
            {
                var list = new List<object>();
                foreach (var key in Keys)
                {
                    // GetValue takes the key by ref, and a foreach variable cannot be passed by
                    // ref, hence the copy.
                    var k = key;
                    using (var propVariant = new PropVariant())
                    {
                        _ps.GetValue(ref k, propVariant);
                        list.Add(propVariant.Value);
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// The getter throws KeyNotFoundException only when there is no store; per the note in
        /// ContainsKey, a key never set still reads without an error HRESULT. The setter goes
        /// through Add, so during an edit session the assignment is only queued.
        /// </summary>
        public object this[PropertyKey key]
        {
            get
            {
                if (_ps == null) throw new KeyNotFoundException();

                using (var propVariant = new PropVariant())
                {
                    _ps.GetValue(ref key, propVariant).ThrowOnError();
                    return propVariant.Value;
                }
            }
            set => Add(key, value);
        }

        /// <summary>
        /// Throws if no session is open. Entries are written in order, so a later entry for the
        /// same key wins, and each is dropped from the queue only after its write succeeds. If a
        /// write throws, the remaining entries stay queued and the session stays open, because
        /// _edited is not reset. Commit runs once, and only if something was queued.
        /// </summary>
        public void EndEdit()
        {
            if (_edited == null) throw new InvalidOperationException();

            if (_edited.Count > 0)
            {
                // Iterates a copy because entries are removed from _edited inside the loop.
                foreach (var kv in _edited.ToArray())
                {
                    using (var pv = new PropVariant(kv.Item2))
                    {
                        var key = kv.Item1;
                        _ps.SetValue(ref key, pv).ThrowOnError();
                        _edited.Remove(kv);
                    }
                }
                Commit();
            }

            _edited = null;
        }

        /// <summary>
        /// Opening a second session while one is open throws, so sessions do not nest.
        /// </summary>
        public void BeginEdit()
        {
            if (_edited != null) throw new InvalidOperationException();
            _edited = new List<Tuple<PropertyKey, object>>();
        }

        /// <summary>
        /// Discards the queue without touching the store, since nothing was written after
        /// BeginEdit.
        /// </summary>
        public void CancelEdit()
        {
            if (_edited == null) throw new InvalidOperationException();
            _edited = null;
        }

        /// <summary>
        /// Outside a session this writes and commits at once; inside one it only queues, so a store
        /// failure surfaces later from EndEdit. An existing key is overwritten rather than
        /// rejected.
        /// </summary>
        public void Add(PropertyKey key, object value)
        {
            if (IsReadOnly) Marshal.ThrowExceptionForHR(STG_E_ACCESSDENIED);

            if (_edited != null)
            {
                _edited.Add(new Tuple<PropertyKey, object>(key, value));
                return;
            }

            using (var pv = new PropVariant(value))
            {
                _ps.SetValue(ref key, pv).ThrowOnError();
                Commit();
            }
        }

        /// <summary>
        /// During a session this queues a removal and returns true without checking that the key
        /// exists. Otherwise it writes an empty value, commits only when that succeeded, and
        /// reports a failure as false instead of throwing.
        /// </summary>
        public bool Remove(PropertyKey key)
        {
            if (IsReadOnly) Marshal.ThrowExceptionForHR(STG_E_ACCESSDENIED);

            if (_edited != null)
            {
                _edited.Add(new Tuple<PropertyKey, object>(key, Type.Missing));
                return true;
            }

            bool ok = _ps.SetValue(ref key, PropVariant.Empty).IsOk;
            if (ok) Commit();

            return ok;
        }

        /// <summary>
        /// Keys come from the store, not the queue, so a key only queued by an earlier Add in the
        /// same session is not among them.
        /// </summary>
        public void Clear()
        {
            if (IsReadOnly) Marshal.ThrowExceptionForHR(STG_E_ACCESSDENIED);

            var keys = Keys.ToArray();

            if (_edited != null)
            {
                foreach (var key in keys)
                {
                    _edited.Add(new Tuple<PropertyKey, object>(key, Type.Missing));
                }
                return;
            }

            // Immediate path: each key is emptied with ThrowOnError, and a single Commit follows
            // all writes, so a failure part-way leaves the earlier writes without a Commit.
            foreach (var k in keys)
            {
                var key = k;
                _ps.SetValue(ref key, PropVariant.Empty).ThrowOnError();
            }

            Commit();
        }

        public bool ContainsKey(PropertyKey key)
        {
            if (_ps == null) return false;

            using (var propVariant = new PropVariant())
            {
                // A key never set (or removed) answers S_OK with VT_EMPTY.
                var hr = _ps.GetValue(ref key, propVariant);
                return hr.IsOk && propVariant.VarType != PropertyType.VT_EMPTY;
            }
        }

        /// <summary>
        /// Uses the same two-part test as ContainsKey, so an empty value reports false with a null
        /// value.
        /// </summary>
        public bool TryGetValue(PropertyKey key, out object value)
        {
            if (_ps != null)
            {
                using (var propVariant = new PropVariant())
                {
                    if (_ps.GetValue(ref key, propVariant).IsOk && propVariant.VarType != PropertyType.VT_EMPTY)
                    {
                        value = propVariant.Value;
                        return true;
                    }
                }
            }

            value = null;
            return false;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public IEnumerator<KeyValuePair<PropertyKey, object>> GetEnumerator()
            => Enumerate().GetEnumerator();

        /// <summary>
        /// Guarded again so it cannot reach a null store, whatever its caller checked.
        /// </summary>
        private void Commit()
        {
            if (IsReadOnly) Marshal.ThrowExceptionForHR(STG_E_ACCESSDENIED);

            _ps.Commit().ThrowOnError();
        }

        /// <summary>
        /// Keys and values are read when enumeration starts and are paired by index.
        /// </summary>
        private IEnumerable<KeyValuePair<PropertyKey, object>> Enumerate()
        {
            var keys = KeysList;
            var values = ValuesList;

            for (int i = 0; i < keys.Count; i++)
            {
                yield return new KeyValuePair<PropertyKey, object>(keys[i], values[i]);
            }
        }

        /// <summary>
        /// Equality is Equals on the stored object, and a null value matches only a null stored
        /// value; for example, stored int 5 matches 5 but not 5L.
        /// </summary>
        public bool Contains(KeyValuePair<PropertyKey, object> item)
        {
            if (!TryGetValue(item.Key, out object check)) return false;
            if (item.Value == null) return check == null;
            return item.Value.Equals(check);
        }

        public void Add(KeyValuePair<PropertyKey, object> item)
            => Add(item.Key, item.Value);

        /// <summary>
        /// Removes only when the stored value still equals the pair's value. Inside an edit session
        /// TryGetValue reads the store, not the queue.
        /// </summary>
        public bool Remove(KeyValuePair<PropertyKey, object> item)
            => Contains(item) && Remove(item.Key);

        /// <summary>
        /// Same checks as ICollection.CopyTo; for example, four entries need at least four free
        /// slots from index onward. The List casts rely on KeysList and ValuesList returning List
        /// instances.
        /// </summary>
        public void CopyTo(KeyValuePair<PropertyKey, object>[] array, int index)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            if (array.Rank != 1 || array.GetLowerBound(0) != 0) throw new ArgumentException(null, nameof(array));

            int c = Count;
            if ((index < 0) || (index > array.Length)) throw new ArgumentOutOfRangeException(nameof(index));
            if (array.Length - index < c) throw new ArgumentException(null, nameof(array));

            var keys = (List<PropertyKey>)Keys;
            var values = (List<object>)Values;

            for (int i = 0; i < c; i++)
            {
                array[index + i] = new KeyValuePair<PropertyKey, object>(keys[i], values[i]);
            }
        }

        #region IServiceProvider

        /// <summary>
        /// Matches by interface GUID, so any type carrying IPropertyStore's GUID gets the wrapped
        /// store. Other types and a null type get null, and so does a missing store.
        /// </summary>
        public object GetService(Type serviceType)
        {
            if ((serviceType != null) && (serviceType.GUID == typeof(IPropertyStore).GUID))
            {
                return _ps;
            }
            return null;
        }

        #endregion
    }
}
