/*
 * Wraps a named property store so callers can read and write its string-named values through
 * IDictionary<string, object>. Nothing is cached: every member queries or writes the store at the
 * moment it is called. Names and values are fetched by index and converted through PropVariant,
 * and they are paired by position when enumerating or copying. A null store gives an empty,
 * read-only dictionary whose writes throw an access-denied COM exception. Removing or clearing
 * writes an empty PropVariant under each name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ValviVan.Core;
using ValviVan.Core.WindowsPropertySystem;

namespace ShellN
{
    /// <summary>
    /// Provide a read-write dictionary interface to access <see cref="INamedPropertyStore"/> values.
    /// </summary>
    internal class NamedPropertyStoreDictionary : IDictionary<string, object>
    {
        /// <summary>
        /// HRESULT handed to Marshal.ThrowExceptionForHR by every write member when there is no
        /// store.
        /// </summary>
        private const int STG_E_ACCESSDENIED = unchecked((int)0x80030005);

        /// <summary>
        /// May be null; each member checks for null, directly or through Count or IsReadOnly,
        /// before calling the store.
        /// </summary>
        private readonly INamedPropertyStore _ps;

        public NamedPropertyStoreDictionary(INamedPropertyStore ps)
        {
            _ps = ps;
        }

        public int Count
        {
            get
            {
                if (_ps == null) return 0;
                _ps.GetNameCount(out int count);
                return count;
            }
        }

        /// <summary>
        /// Writable exactly when a store was supplied; the store's own access rights are not
        /// consulted here.
        /// </summary>
        public bool IsReadOnly => _ps == null;

        public ICollection<string> Keys => KeysList;

        /// <summary>
        /// Builds a new list on each access by asking the store for the name at each index from 0
        /// to Count-1. Edits to the returned list therefore never reach the store, and two reads
        /// may differ if the store changes between them.
        /// </summary>
        private IList<string> KeysList
        {
            get
            {
                int count = Count;
                var list = new List<string>(count);
                for (int i = 0; i < count; i++)
                {
                    _ps.GetNameAt(i, out string name);
                    list.Add(name);
                }
                return list;
            }
        }

        public ICollection<object> Values => ValuesList;

        /// <summary>
        /// Looks up each name from a fresh Keys list, so the values line up by index with that key
        /// order; Enumerate and CopyTo rely on this to pair them.
        /// </summary>
        private IList<object> ValuesList
        {
            get
            {
                var list = new List<object>();
                foreach (string name in Keys)
                {
                    var v = name;
                    using (var propVariant = new PropVariant())
                    {
                        _ps.GetNamedValue(v, propVariant);
                        list.Add(propVariant.Value);
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// Reading throws ArgumentNullException for a null name and KeyNotFoundException when there
        /// is no store. Any other failed lookup is passed to ThrowOnError.
        /// </summary>
        public object this[string name]
        {
            get
            {
                if (name == null) throw new ArgumentNullException(nameof(name));
                if (_ps == null) throw new KeyNotFoundException();

                using (var propVariant = new PropVariant())
                {
                    _ps.GetNamedValue(name, propVariant).ThrowOnError();
                    return propVariant.Value;
                }
            }
            // Setting goes through Add, which overwrites an existing name, so assignment and Add
            // act the same.
            set => Add(name, value);
        }

        /// <summary>
        /// Unlike Dictionary.Add, a name that already exists is not rejected, because SetNamedValue
        /// simply replaces its value. The PropVariant is disposed right after the call.
        /// </summary>
        public void Add(string name, object value)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (IsReadOnly) Marshal.ThrowExceptionForHR(STG_E_ACCESSDENIED);

            using (var pv = new PropVariant(value))
            {
                _ps.SetNamedValue(name, pv).ThrowOnError();
            }
        }

        /// <summary>
        /// Writes an empty PropVariant under the name. The success flag is read from the HRESULT
        /// before ThrowOnError sees it, so the returned value reflects the store's own answer.
        /// </summary>
        public bool Remove(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (IsReadOnly) Marshal.ThrowExceptionForHR(STG_E_ACCESSDENIED);

            var hr = _ps.SetNamedValue(name, PropVariant.Empty);
            bool ok = hr.IsOk;
            hr.ThrowOnError();
            return ok;
        }

        public void Clear()
        {
            if (IsReadOnly) Marshal.ThrowExceptionForHR(STG_E_ACCESSDENIED);

            // The names are gathered before the first write. Each write's HRESULT goes through
            // ThrowOnError, so a failure stops the loop and leaves the earlier names already
            // emptied.
            foreach (string name in Keys.ToArray())
            {
                _ps.SetNamedValue(name, PropVariant.Empty).ThrowOnError();
            }
        }

        /// <summary>
        /// Any successful HRESULT counts as present; the type of the returned value is not
        /// examined, unlike in the property-key dictionary.
        /// </summary>
        public bool ContainsKey(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (_ps == null) return false;

            using (var propVariant = new PropVariant())
            {
                var hr = _ps.GetNamedValue(name, propVariant);
                return hr.IsOk;
            }
        }

        /// <summary>
        /// Returns false with a null value both when there is no store and when the lookup fails,
        /// so a missing name never throws.
        /// </summary>
        public bool TryGetValue(string name, out object value)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));

            if (_ps != null)
            {
                using (var propVariant = new PropVariant())
                {
                    if (_ps.GetNamedValue(name, propVariant).IsOk)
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

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
            => Enumerate().GetEnumerator();

        /// <summary>
        /// Both lists are built when enumeration starts rather than when the enumerator is created,
        /// so the pairs reflect the store at the first MoveNext.
        /// </summary>
        private IEnumerable<KeyValuePair<string, object>> Enumerate()
        {
            var keys = KeysList;
            var values = ValuesList;

            for (int i = 0; i < keys.Count; i++)
            {
                yield return new KeyValuePair<string, object>(keys[i], values[i]);
            }
        }

        /// <summary>
        /// Matches only when the name exists and the values are equal by Equals, and a null item
        /// value matches only a null stored value. For example, a stored int 5 matches (name, 5)
        /// but not (name, 5L), because a boxed Int32 is not Equal to an Int64.
        /// </summary>
        public bool Contains(KeyValuePair<string, object> item)
        {
            if (!TryGetValue(item.Key, out object check)) return false;
            if (item.Value == null) return check == null;
            return item.Value.Equals(check);
        }

        public void Add(KeyValuePair<string, object> item)
            => Add(item.Key, item.Value);

        /// <summary>
        /// The &amp;&amp; stops before removing when the stored value differs, so a pair whose
        /// value is stale is left alone and false is returned.
        /// </summary>
        public bool Remove(KeyValuePair<string, object> item)
            => Contains(item) && Remove(item.Key);

        /// <summary>
        /// Follows the ICollection contract: index may equal array.Length only when there is
        /// nothing to copy. For example, with three entries, a length-5 array and index 3 leave
        /// only two slots, so ArgumentException is thrown.
        /// </summary>
        public void CopyTo(KeyValuePair<string, object>[] array, int index)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            if (array.Rank != 1 || array.GetLowerBound(0) != 0) throw new ArgumentException(null, nameof(array));

            int c = Count;
            if ((index < 0) || (index > array.Length)) throw new ArgumentOutOfRangeException(nameof(index));
            if (array.Length - index < c) throw new ArgumentException(null, nameof(array));

            // These casts hold because KeysList and ValuesList build List instances.
            var keys = (List<string>)Keys;
            var values = (List<object>)Values;

            for (int i = 0; i < c; i++)
            {
                array[index + i] = new KeyValuePair<string, object>(keys[i], values[i]);
            }
        }
    }
}
