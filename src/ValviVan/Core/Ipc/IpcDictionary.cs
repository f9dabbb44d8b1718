/*
 * Wraps a COM dictionary object that native entry points on IpcServer.Default create or
 * deserialize, exposes it as a managed IDictionary<string, object>, and re-exposes the same COM
 * interface by forwarding to it. Managed values pass through CoalesceValue on the way in, which
 * turns dictionaries, sequences and pointers into nested stores, object arrays or integers before
 * native code sees them. Reads come back as parallel key and value arrays that ToArray pairs into
 * a snapshot. Serialization in both directions goes through ManagedIStream, which adapts a .NET
 * Stream to the COM IStream that the native calls take. Native results are HRESULT-style ints: 0
 * is success, 1 means a missing key for lookups and removals, and any other value becomes a
 * Win32Exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// COM-visible wrapper over a native store. It also implements IValviVanDictionary itself, so
    /// an instance can be handed to native code, and every such call forwards to the wrapped
    /// object.
    /// </summary>
    [ComVisible(true)]
    internal sealed class IpcDictionary : IDisposable, IDictionary<string, object>, IpcDictionary.IValviVanDictionary
    {
        /// <summary>
        /// The wrapped COM object. Calls reach it through CheckDisposed, and Dispose sets it to
        /// null so that every later call throws ObjectDisposedException.
        /// </summary>
        private IpcDictionary.IValviVanDictionary _dictionary;

        /// <summary>
        /// The runtime runs this once, before any member of the type is first used, so
        /// HookNativeProcs is called before the constructor and static methods invoke delegates on
        /// IpcServer.Default.
        /// </summary>
        static IpcDictionary()
        {
            IpcServer.Default.HookNativeProcs();
        }

        internal IpcDictionary(IpcDictionary.IValviVanDictionary dictionary) => _dictionary = dictionary;

        /// <summary>
        /// Converts an arbitrary value into a wrapper and returns null when nothing matches. The
        /// checks run in order: an existing wrapper is returned as is, a bare COM store is wrapped,
        /// a non-empty byte array or a stream is deserialized without throwing, and a non-generic
        /// IDictionary is copied entry by entry. An empty byte array matches nothing and so yields
        /// null, unlike Deserialize(byte[]), which returns an empty store.
        /// </summary>
        internal static IpcDictionary FromValue(object input)
        {
            if (input is IpcDictionary dict)
            {
                return dict;
            }

            if (input is IpcDictionary.IValviVanDictionary immutable)
            {
                return new IpcDictionary(immutable);
            }

            if (input is byte[] bytes && bytes.Length > 0)
            {
                // With throwOnError false, a native failure makes Deserialize return null, so
                // FromValue returns null too.
                return IpcDictionary.Deserialize(bytes, false);
            }

            if (input is Stream stream)
            {
                return IpcDictionary.Deserialize(stream, false);
            }

            if (input is IDictionary dictionary)
            {
                var d = new IpcDictionary();
                foreach (DictionaryEntry entry in dictionary)
                {
                    // Null keys are skipped. Non-string keys are formatted with the invariant
                    // culture, so an int key 42 becomes "42". A key that formats to an empty
                    // string is dropped.
                    if (entry.Key is not null)
                    {
                        var entryKey = entry.Key as string ?? string.Format(CultureInfo.InvariantCulture, "{0}", entry.Key);
                        if (!string.IsNullOrEmpty(entryKey))
                        {
                            var entryValue = CoalesceValue(entry.Value);
                            d.SetValue(entryKey, entryValue);
                        }
                    }
                }
                return d;
            }
            return default;
        }

        /// <summary>
        /// Creates a fresh, empty native store. A nonzero result code is thrown as a Win32Exception
        /// carrying that code.
        /// </summary>
        public IpcDictionary()
        {
            int hr = IpcServer.Default._dictionaryCreate.Invoke(out _dictionary);
            if (hr != 0) throw new Win32Exception(hr);
        }

        /// <summary>
        /// Writes one standalone value, not a whole dictionary, into the stream through the native
        /// serializer. DeserializeValue below reads such a value back.
        /// </summary>
        public static void SerializeValue(Stream stream, object value)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            var pstm = new ManagedIStream(stream);
            int hr = IpcServer.Default._dictionarySerializeValue.Invoke(pstm, value);
            if (hr != 0) throw new Win32Exception(hr);
        }

        public static object DeserializeValue(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            var pstm = new ManagedIStream(stream);
            int hr = IpcServer.Default._dictionaryDeserializeValue.Invoke(pstm, out object pvValue);
            if (hr != 0) throw new Win32Exception(hr);
            return pvValue;
        }

        /// <summary>
        /// A null or empty buffer gives a new empty store instead of an error. Otherwise the bytes
        /// are read through a MemoryStream that is disposed once native deserialization returns.
        /// </summary>
        public static IpcDictionary Deserialize(byte[] bytes, bool throwOnError)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return new IpcDictionary();
            }
            using var stream = new MemoryStream(bytes);
            return IpcDictionary.Deserialize(stream, throwOnError);
        }

        /// <summary>
        /// On failure this returns null unless throwOnError is set. On success the new native
        /// object is wrapped and the caller owns it.
        /// </summary>
        public static IpcDictionary Deserialize(Stream stream, bool throwOnError)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            var pstm = new ManagedIStream(stream);
            int hr = IpcServer.Default._dictionaryDeserialize.Invoke(pstm, out IValviVanDictionary d);
            if (hr != 0)
            {
                if (throwOnError) throw new Win32Exception(hr);
                return default;
            }
            return new IpcDictionary(d);
        }

        /// <summary>
        /// GetCount, GetKeys and GetValues are declared without PreserveSig, so a failing native
        /// call surfaces as an exception from COM interop rather than as a return code.
        /// </summary>
        public int Count => CheckDisposed().GetCount();
        public string[] Keys => (string[])CheckDisposed().GetKeys();
        public object[] Values => (object[])CheckDisposed().GetValues();

        /// <summary>
        /// ToManagedDictionary(true) builds a ReadOnlyDictionary, so this cast holds for the value
        /// it returns.
        /// </summary>
        public ReadOnlyDictionary<string, object> ToReadOnlyManagedDictionary() => (ReadOnlyDictionary<string,object>)(object)ToManagedDictionary(true);

        public IDictionary<string, object> ToManagedDictionary() => ToManagedDictionary(false);

        /// <summary>
        /// Copies the store into a Dictionary with ordinal case-insensitive keys. If the native
        /// side holds two keys that differ only in case, the later one in the snapshot wins. Nested
        /// native stores become nested managed dictionaries, converted recursively with the same
        /// readOnly choice.
        /// </summary>
        private IDictionary<string,object> ToManagedDictionary(bool readOnly)
        {
            var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in this)
            {
                if (kv.Value is IpcDictionary.IValviVanDictionary d)
                {
                    var ipc = new IpcDictionary(d);
                    dict[kv.Key] = ipc.ToManagedDictionary(readOnly);
                }
                else
                {
                    // Native stores held inside object arrays are converted in place. This is
                    // possible because the array belongs to the ToArray snapshot and is not shared
                    // with the native store.
                    if (kv.Value is object[] list)
                    {
                        for (int i = 0; i < list.Length; i++)
                        {
                            if (list[i] is IpcDictionary.IValviVanDictionary e)
                            {
                                var ipc = new IpcDictionary(e);
                                list[i] = ipc.ToManagedDictionary(readOnly);
                            }
                        }
                    }
                    dict[kv.Key] = kv.Value;
                }
            }

            return readOnly ? new ReadOnlyDictionary<string,object>(dict) : dict;
        }

        public object this[string key]
        {
            // A missing key returns null, just as a stored null does. Use TryGetValue or
            // ContainsKey to tell the two apart.
            get { TryGetValue(key, out object value); return value; }
            set => SetValue(key, value);
        }

        public byte[] Serialize()
        {
            using var stream = new MemoryStream();
            Serialize(stream);
            return stream.ToArray();
        }

        public void Serialize(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            var pstm = new ManagedIStream(stream);
            int hr = CheckDisposed().Serialize(pstm);
            if (hr != 0) throw new Win32Exception(hr);
        }

        /// <summary>
        /// This is an iterator, so the snapshot is taken on the first MoveNext, not when
        /// GetEnumerator is called. Changes made to the store while enumerating don't affect the
        /// pairs already captured.
        /// </summary>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            var values = this.ToArray();
            foreach (var child in values)
            {
                yield return child;
            }
        }

        /// <summary>
        /// Normalizes a managed value before it is stored. Null, strings, native stores and byte
        /// arrays pass through unchanged. The string and byte[] checks come before the IEnumerable
        /// branch, so a string is not split into chars and a byte array is not turned into an
        /// object array.
        /// </summary>
        private static object CoalesceValue(object value)
        {
            if (value == null || value is string || value is IpcDictionary.IValviVanDictionary || value is byte[])
            {
                return value;
            }

            // A zero pointer is stored as null. Other pointers become numbers sized to the
            // process: a long in a 64-bit process, an int in a 32-bit one.
            if (value is IntPtr ptr)
            {
                if (ptr == IntPtr.Zero) return null;
                if (IntPtr.Size == 8) return ptr.ToInt64();
                return ptr.ToInt32();
            }

            if (value is IIpcDictionaryConvertible convertible)
            {
                return convertible.Convert();
            }

            // Dictionaries are tested before IEnumerable because they are enumerable too. Without
            // this order they would become arrays of DictionaryEntry instead of nested stores.
            if (value is IDictionary dictValue)
            {
                return IpcDictionary.FromValue(dictValue);
            }

            // Any other sequence becomes an object array, and each element is coalesced
            // recursively. A list of lists therefore becomes nested object arrays.
            if (value is IEnumerable enumerable)
            {
                var list = new List<object>();
                foreach (var item in enumerable)
                {
                    var v = CoalesceValue(item);
                    list.Add(v);
                }
                return list.ToArray();
            }

            return value;
        }

        public void SetValue(string key, object value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            var d = CheckDisposed();
            var coalesced = CoalesceValue(value); // <-- coalesce IPC values
            int hr = d.SetValue(key, ref coalesced);
            if (hr != 0) throw new Win32Exception(hr);
        }

        /// <summary>
        /// Returns false when the native call reports 1 (key absent), true on 0, and throws for any
        /// other code.
        /// </summary>
        public bool RemoveValue(string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            int hr = CheckDisposed().RemoveValue(key);
            if (hr == 1) return false;
            if (hr != 0) throw new Win32Exception(hr);
            return true;
        }

        /// <summary>
        /// value is whatever the native call wrote, even when the method returns false. Only a 0
        /// result counts as found.
        /// </summary>
        public bool TryGetValue(string key, out object value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            int hr = CheckDisposed().GetValue(key, out value);
            if (hr == 1)
            {
                return false;
            }
            if (hr != 0)
            {
                throw new Win32Exception(hr);
            }
            return true;
        }

        public string GetNullifiedValue(string key) => GetNullifiedValue(key, default(IFormatProvider), default(string));

        public string GetNullifiedValue(string key, string defaultValue) => GetNullifiedValue(key, default(IFormatProvider), defaultValue);

        /// <summary>
        /// Returns defaultValue when the key is missing or holds a non-string, and null when the
        /// stored value is null. Only string values reach Conversions.Nullify. Formatting a string
        /// with "{0}" gives the same string, so the provider has no effect here.
        /// </summary>
        public string GetNullifiedValue(string key, IFormatProvider provider, string defaultValue)
        {
            if (!TryGetValue(key, out var value)) return defaultValue;
            if (value is null) return null;
            if (value is not string) return defaultValue;
            return Conversions.Nullify(string.Format(provider, "{0}", value));
        }

        /// <summary>
        /// Both a missing key and a failed Conversions.TryChangeType give defaultValue, so callers
        /// can't tell the two cases apart.
        /// </summary>
        public T GetValue<T>(string key, T defaultValue = default)
        {
            if (!TryGetValue(key, out var value)) return defaultValue;
            if (!Conversions.TryChangeType(value, out T converted)) return defaultValue;
            return converted;
        }

        public bool ContainsKey(string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            // Only a 0 result counts as present. The not-found code 1 and any error code both give
            // false, without an exception.
            return CheckDisposed().Contains(key) == 0;
        }

        public void Clear() => CheckDisposed().Clear();

        private IpcDictionary.IValviVanDictionary CheckDisposed()
        {
            var d = _dictionary;
            if (d == null) throw new ObjectDisposedException(nameof(IpcDictionary));
            return d;
        }

        /// <summary>
        /// Clears the field before releasing the COM object, so a second Dispose does nothing and
        /// other members throw ObjectDisposedException afterwards.
        /// </summary>
        public void Dispose()
        {
            var d = _dictionary;
            if (d != null)
            {
                _dictionary = null;
                Marshal.FinalReleaseComObject(d);
            }
        }

        /// <summary>
        /// Builds a debug string like {`a`:5 (Int32)|`b`:&lt;null&gt;} from a snapshot and recurses
        /// into nested stores and arrays.
        /// </summary>
        public string Trace()
        {
            return "{" + string.Join("|", this.ToArray().Select(kv => $"`{kv.Key}`:{IpcDictionary.Trace(kv.Value)}")) + "}";
        }

        private static string Trace(object value)
        {
            if (value == null) return "<null>";
            if (value is IpcDictionary ipcDict) return ipcDict.Trace();

            if (value is IpcDictionary.IValviVanDictionary shDict)
            {
                var d = new IpcDictionary(shDict);
                return d.Trace();
            }

            if (value is byte[] bytes)
            {
                // A byte array shows its length between # marks, followed by Conversions.ToHexa
                // output with 64 passed as its second argument.
                return $"[#{bytes.Length}# {Conversions.ToHexa(bytes, 64)}]";
            }

            if (value is Array array)
            {
                // Only the first dimension's length is shown. Each element is traced recursively.
                return $"[#{array.GetLength(0)}# {string.Join(",", array.Cast<object>().Select(o => Trace(o)))}]";
            }

            return $"{value} ({value.GetType().Name})";
        }

        #region IDictionary, ICollection and IEnumerable Explicit Implementation

        void IDictionary<string, object>.Add(string key, object value) => SetValue(key, value);
        bool IDictionary<string, object>.Remove(string key) => RemoveValue(key);
        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item) => SetValue(item.Key, item.Value);

        /// <summary>
        /// These return copies, so changing the returned list does not change the store.
        /// </summary>
        ICollection<string> IDictionary<string, object>.Keys => new List<string>(Keys);
        ICollection<object> IDictionary<string, object>.Values => new List<object>(Values);

        bool ICollection<KeyValuePair<string, object>>.IsReadOnly => false;

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Removes the pair only when the stored value equals item.Value, using Equals, with null
        /// matching only null.
        /// </summary>
        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item)
        {
            if (!TryGetValue(item.Key, out var value))
            {
                return false;
            }
            return (value == null ? item.Value == null : value.Equals(item.Value)) && RemoveValue(item.Key);
        }

        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item)
        {
            if (!TryGetValue(item.Key, out var value))
            {
                return false;
            }
            if (value == null)
            {
                return item.Value == null;
            }
            return value.Equals(item.Value);
        }

        /// <summary>
        /// Gets keys and values in one native call and pairs them by index, so keys[i] goes with
        /// values[i].
        /// </summary>
        public KeyValuePair<string, object>[] ToArray()
        {
            int hr = CheckDisposed().GetKeysAndValues(out var pvKeys, out var pvValues);
            if (hr != 0) throw new Win32Exception(hr);
            var keys = (string[])pvKeys;
            var values = (object[])pvValues;
            var pairs = new KeyValuePair<string, object>[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                pairs.SetValue(new KeyValuePair<string, object>(keys[i], values[i]), i);
            }
            return pairs;
        }

        /// <summary>
        /// Copies only as many pairs as fit after arrayIndex. For example, 5 pairs into an array of
        /// length 4 at index 1 copies 3 pairs.
        /// </summary>
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            var pairs = this.ToArray();
            for (int i = 0; i < Math.Min(pairs.Length, array.Length - arrayIndex); i++)
            {
                array.SetValue(pairs[i], i + arrayIndex);
            }
        }

        #endregion

        #region IValviVanDictionary Implementation

        int IpcDictionary.IValviVanDictionary.GetValue(string name, out object value) => CheckDisposed().GetValue(name, out value);
        /// <summary>
        /// Passes a local copy of pv by reference, so whatever the inner call writes back never
        /// changes the caller's variable.
        /// </summary>
        int IpcDictionary.IValviVanDictionary.SetValue(string name, ref object pv)
        {
            var d = CheckDisposed();
            var value = pv;
            return d.SetValue(name, ref value);
        }
        int IpcDictionary.IValviVanDictionary.GetCount() => CheckDisposed().GetCount();
        int IpcDictionary.IValviVanDictionary.RemoveValue(string name) => CheckDisposed().RemoveValue(name);
        int IpcDictionary.IValviVanDictionary.Clear() => CheckDisposed().Clear();
        object IpcDictionary.IValviVanDictionary.GetKeys() => CheckDisposed().GetKeys();
        object IpcDictionary.IValviVanDictionary.GetValues() => CheckDisposed().GetValues();
        int IpcDictionary.IValviVanDictionary.GetKeysAndValues(out object pvKeys, out object pvValues) => CheckDisposed().GetKeysAndValues(out pvKeys, out pvValues);
        int IpcDictionary.IValviVanDictionary.Contains(string name) => CheckDisposed().Contains(name);
        int IpcDictionary.IValviVanDictionary.Serialize(IStream stream) => CheckDisposed().Serialize(stream);

        #endregion

        /// <summary>
        /// Adapts a .NET Stream to the COM IStream that the native serializers read and write.
        /// Every call goes straight to the wrapped stream, whose position and lifetime stay with
        /// the caller.
        /// </summary>
        private class ManagedIStream : IStream
        {
            private readonly Stream _stream;
            private readonly FILEDESCRIPTOR? _descriptor;

            public ManagedIStream(Stream stream, FILEDESCRIPTOR? descriptor = default)
            {
                _stream = stream;
                _descriptor = descriptor;
            }

            public void Read(byte[] pv, int cb, IntPtr pcbRead)
            {
                // Stream.Read may return fewer than cb bytes. The actual count is written back
                // through pcbRead when the caller supplies that pointer.
                int bytes = _stream.Read(pv, 0, cb);
                if (pcbRead != IntPtr.Zero)
                {
                    Marshal.WriteInt32(pcbRead, bytes);
                }
            }

            public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
            {
                // The COM seek origins for start, current and end are 0, 1 and 2, the same values
                // as SeekOrigin.Begin, Current and End, so a direct cast is enough.
                long offset = _stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
                if (plibNewPosition != IntPtr.Zero)
                {
                    Marshal.WriteInt64(plibNewPosition, offset);
                }
            }

            public void SetSize(long libNewSize) => _stream.SetLength(libNewSize);

            /// <summary>
            /// Reports the stream's length and access mode. Name, times and class id are filled in
            /// only when a FILEDESCRIPTOR was given, and the name is skipped when STATFLAG_NONAME
            /// is requested. A stream that can neither read nor write raises an IOException.
            /// </summary>
            public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
            {
                var flag = (STATFLAG)grfStatFlag;
                pstatstg = default;
                pstatstg.type = 2; /*STGTY_STREAM*/
                pstatstg.cbSize = _stream.Length;
                if (_descriptor != null)
                {
                    if (!flag.HasFlag(STATFLAG.STATFLAG_NONAME))
                    {
                        pstatstg.pwcsName = _descriptor.Value.cFileName;
                    }
                    pstatstg.atime = Conversions.ToFileTime(_descriptor.Value.ftLastAccessTime);
                    pstatstg.ctime = Conversions.ToFileTime(_descriptor.Value.ftCreationTime);
                    pstatstg.mtime = Conversions.ToFileTime(_descriptor.Value.ftLastWriteTime);
                    pstatstg.clsid = _descriptor.Value.clsid;
                }

                pstatstg.grfMode = 0; // STGM.STGM_READ

                if (_stream.CanRead && _stream.CanWrite)
                {
                    pstatstg.grfMode |= 2; // STGM.STGM_READWRITE;
                }
                else if (_stream.CanRead)
                {
                    pstatstg.grfMode |= 0; // STGM.STGM_READ;
                }
                else if (_stream.CanWrite)
                {
                    pstatstg.grfMode |= 1; // STGM.STGM_WRITE;
                }
                else
                {
                    throw new IOException();
                }
            }

            public void Write(byte[] pv, int cb, IntPtr pcbWritten)
            {
                // Stream.Write either writes all cb bytes or throws, so cb is reported as the
                // count written.
                _stream.Write(pv, 0, cb);
                if (pcbWritten != IntPtr.Zero)
                {
                    Marshal.WriteInt32(pcbWritten, cb);
                }
            }

            public void Commit(int grfCommitFlags) => _stream.Flush();

            /// <summary>
            /// Copies up to cb bytes from this stream's current position into the other IStream
            /// with an 81920-byte buffer. The byte count that IOUtilities.CopyTo returns is
            /// reported as both read and written.
            /// </summary>
            public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
            {
                if (pstm == null) throw new ArgumentNullException(nameof(pstm));
                long bytes;
                using (var other = new StreamOnIStream(pstm))
                {
                    bytes = IOUtilities.CopyTo(_stream, other, cb, 81920);
                }
                if (pcbRead != IntPtr.Zero)
                {
                    Marshal.WriteInt64(pcbRead, bytes);
                }
                if (pcbWritten != IntPtr.Zero)
                {
                    Marshal.WriteInt64(pcbWritten, bytes);
                }
            }

            public void Clone(out IStream ppstm)
            {
                throw new NotSupportedException();
            }

            public void LockRegion(long libOffset, long cb, int dwLockType)
            {
                new NotSupportedException();
            }

            public void Revert()
            {
                new NotSupportedException();
            }

            public void UnlockRegion(long libOffset, long cb, int dwLockType)
            {
                new NotSupportedException();
            }
        }

        /// <summary>
        /// The COM contract of the native store. Members marked PreserveSig return raw HRESULT
        /// codes that the wrapper inspects. The rest return their value directly, and interop
        /// throws when they fail.
        /// </summary>
        [ComImport]
        [Guid("F93AC2A3-6F3C-4A8F-B792-98FD9521D8A1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IValviVanDictionary
        {
            [PreserveSig]
            int GetValue([MarshalAs(UnmanagedType.LPWStr)] string name, out object value);

            [PreserveSig]
            int SetValue([MarshalAs(UnmanagedType.LPWStr)] string name, ref object pv);

            int GetCount();

            [PreserveSig]
            int RemoveValue([MarshalAs(UnmanagedType.LPWStr)] string name);

            [PreserveSig]
            int Clear();

            object GetKeys();

            object GetValues();

            [PreserveSig]
            int GetKeysAndValues(out object pvKeys, out object pvValues);

            [PreserveSig]
            int Contains([MarshalAs(UnmanagedType.LPWStr)] string name);

            [PreserveSig]
            int Serialize(IStream stream);
        }
    }
}
