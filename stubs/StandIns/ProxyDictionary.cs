// Stands in for the key/value store of the product's native proxy (IValviVanDictionary, see
// IpcDictionary.cs): a native COM object (its vtable slots are delegates) handed out by DictionaryCreate,
// IpcGetDiagnostics and DictionaryDeserialize, keys ordinal and kept in insertion order, values of the
// VARIANT kinds plus nested stores; and its serialized form (a tagged binary encoding) read and written
// through the caller's IStream by Serialize, DictionarySerializeValue, DictionaryDeserializeValue and
// DictionaryDeserialize.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using IStream = System.Runtime.InteropServices.ComTypes.IStream;

namespace StandIns
{
    internal sealed class ProxyDictionary
    {
        internal static readonly Guid IID_IValviVanDictionary = new Guid("F93AC2A3-6F3C-4A8F-B792-98FD9521D8A1");
        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        private const int E_NOINTERFACE = unchecked((int)0x80004002);
        private const int VT_DISPATCH = 9, VT_UNKNOWN = 13;

        private static readonly Dictionary<IntPtr, ProxyDictionary> _objects = new Dictionary<IntPtr, ProxyDictionary>();
        private static readonly Lazy<IntPtr> _vtable = new Lazy<IntPtr>(CreateVtable); // after _methods
        private readonly List<KeyValuePair<string, object>> _values = new List<KeyValuePair<string, object>>();
        private IntPtr _pointer;
        private int _references;

        /// <summary>A held interface pointer to a store (this stand-in's or another IValviVanDictionary, such as the library's).</summary>
        internal sealed class Reference
        {
            public Reference(IntPtr pointer) => Pointer = pointer; // owns one reference

            public IntPtr Pointer { get; }

            public IntPtr AddRef()
            {
                Marshal.AddRef(Pointer);
                return Pointer;
            }

            /// <summary>The store's entries, read through its interface.</summary>
            public List<KeyValuePair<string, object>> Read()
            {
                lock (_objects)
                {
                    if (_objects.TryGetValue(Pointer, out var own))
                        return own.Snapshot();
                }

                var keys = Variants.Alloc();
                var values = Variants.Alloc();
                try
                {
                    Check(Interop.CallSlot(Pointer, 10, keys.ToInt64(), values.ToInt64())); // GetKeysAndValues
                    var k = (Array)Marshal.GetObjectForNativeVariant(keys) ?? new string[0];
                    var v = (Array)Marshal.GetObjectForNativeVariant(values) ?? new object[0];
                    var list = new List<KeyValuePair<string, object>>();
                    for (var i = 0; i < k.Length; i++)
                    {
                        list.Add(new KeyValuePair<string, object>((string)k.GetValue(i), FromObject(v.GetValue(i))));
                    }
                    return list;
                }
                finally
                {
                    Variants.Free(keys);
                    Variants.Free(values);
                }
            }
        }

        public void Set(string key, object value)
        {
            lock (_values)
            {
                var index = _values.FindIndex(kv => kv.Key == key);
                var old = index >= 0 ? _values[index].Value : null;
                if (index >= 0)
                {
                    _values[index] = new KeyValuePair<string, object>(key, value);
                }
                else
                {
                    _values.Add(new KeyValuePair<string, object>(key, value));
                }
                (old as Reference)?.Let(r => Marshal.Release(r.Pointer));
            }
        }

        public List<KeyValuePair<string, object>> Snapshot()
        {
            lock (_values)
            {
                return _values.ToList();
            }
        }

        /// <summary>A new interface pointer (one reference) to this store.</summary>
        public IntPtr CreateInterface()
        {
            lock (_objects)
            {
                if (_pointer == IntPtr.Zero)
                {
                    _pointer = Marshal.AllocHGlobal(IntPtr.Size);
                    Marshal.WriteIntPtr(_pointer, _vtable.Value);
                    _objects.Add(_pointer, this);
                }
                _references++;
                return _pointer;
            }
        }

        private static ProxyDictionary Of(IntPtr self)
        {
            lock (_objects)
            {
                return _objects[self];
            }
        }

        /// <summary>A value read from a VARIANT: interface pointers to stores are held as <see cref="Reference"/>.</summary>
        internal static object FromVariant(IntPtr variant)
        {
            int vt = (ushort)Marshal.ReadInt16(variant);
            if (vt == VT_UNKNOWN || vt == VT_DISPATCH)
            {
                var unknown = Marshal.ReadIntPtr(variant, 8);
                if (unknown == IntPtr.Zero)
                    return null;

                var iid = IID_IValviVanDictionary;
                if (Marshal.QueryInterface(unknown, ref iid, out var dictionary) == 0)
                    return new Reference(dictionary);
            }
            return FromObject(Marshal.GetObjectForNativeVariant(variant));
        }

        private static object FromObject(object value)
        {
            if (value == null || value is string || value is byte[] || value.GetType().IsPrimitive || value is DateTime || value is Guid || value is decimal)
                return value;

            // a typed array (keys as string[]) stays as it is, as a SAFEARRAY of its element type comes back
            if (value is Array array)
                return array.GetType() == typeof(object[]) ? array.Cast<object>().Select(FromObject).ToArray() : value;

            var unknown = Marshal.GetIUnknownForObject(value);
            try
            {
                var iid = IID_IValviVanDictionary;
                return Marshal.QueryInterface(unknown, ref iid, out var dictionary) == 0 ? new Reference(dictionary) : value;
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        /// <summary>Writes a value to a VARIANT (a store as VT_UNKNOWN, with a reference for the caller).</summary>
        internal static void WriteVariant(IntPtr variant, object value)
        {
            Variants.Clear(variant);
            if (value is Reference reference)
            {
                Marshal.WriteInt16(variant, VT_UNKNOWN);
                Marshal.WriteIntPtr(variant, 8, reference.AddRef());
                return;
            }
            Marshal.GetNativeVariantForObject(ToObject(value), variant);
        }

        // inside arrays, stores go as the runtime's wrapper of their interface pointer; a typed array (the
        // keys, a string[]) keeps its type: `is object[]` would also match it, by array covariance
        private static object ToObject(object value)
        {
            if (value is Reference reference)
                return Marshal.GetObjectForIUnknown(reference.Pointer);

            if (value is object[] array && array.GetType() == typeof(object[]))
                return array.Select(ToObject).ToArray();

            return value;
        }

        internal static int Guard(Action action)
        {
            try
            {
                action();
                return Proxy.S_OK;
            }
            catch (Exception ex)
            {
                return ex.HResult < 0 ? ex.HResult : Proxy.E_FAIL;
            }
        }

        private static void Check(int hr)
        {
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
        }

        internal static IStream Stream(IntPtr stream)
        {
            if (stream == IntPtr.Zero)
                throw new ArgumentNullException(nameof(stream));

            return (IStream)Marshal.GetObjectForIUnknown(stream);
        }

        // The serialized form: a tag byte, then the value (little-endian; strings as an int32 count of
        // UTF-16 units; arrays and stores as an int32 count of elements, a store's as key then value).
        private enum Tag : byte
        {
            Null, String, Boolean, Int32, Int64, Double, Bytes, DateTime, Guid, Array, Dictionary,
            UInt32, UInt64, Int16, UInt16, Byte, SByte, Single, Decimal, Char,
        }

        internal static void WriteValue(IStream stream, object value)
        {
            using (var buffer = new MemoryStream())
            {
                Write(new BinaryWriter(buffer, Encoding.Unicode), value);
                var bytes = buffer.ToArray();
                stream.Write(bytes, bytes.Length, IntPtr.Zero);
            }
        }

        private static void Write(BinaryWriter writer, object value)
        {
            switch (value)
            {
                case null: writer.Write((byte)Tag.Null); break;
                case string s: writer.Write((byte)Tag.String); WriteString(writer, s); break;
                case bool b: writer.Write((byte)Tag.Boolean); writer.Write(b); break;
                case int i: writer.Write((byte)Tag.Int32); writer.Write(i); break;
                case long l: writer.Write((byte)Tag.Int64); writer.Write(l); break;
                case double d: writer.Write((byte)Tag.Double); writer.Write(d); break;
                case byte[] bytes: writer.Write((byte)Tag.Bytes); writer.Write(bytes.Length); writer.Write(bytes); break;
                case DateTime date: writer.Write((byte)Tag.DateTime); writer.Write(date.ToBinary()); break;
                case Guid guid: writer.Write((byte)Tag.Guid); writer.Write(guid.ToByteArray()); break;
                case uint u: writer.Write((byte)Tag.UInt32); writer.Write(u); break;
                case ulong ul: writer.Write((byte)Tag.UInt64); writer.Write(ul); break;
                case short sh: writer.Write((byte)Tag.Int16); writer.Write(sh); break;
                case ushort us: writer.Write((byte)Tag.UInt16); writer.Write(us); break;
                case byte by: writer.Write((byte)Tag.Byte); writer.Write(by); break;
                case sbyte sb: writer.Write((byte)Tag.SByte); writer.Write(sb); break;
                case float f: writer.Write((byte)Tag.Single); writer.Write(f); break;
                case decimal m: writer.Write((byte)Tag.Decimal); writer.Write(m); break;
                case char c: writer.Write((byte)Tag.Char); writer.Write((ushort)c); break;
                case Reference reference:
                    var entries = reference.Read();
                    writer.Write((byte)Tag.Dictionary);
                    writer.Write(entries.Count);
                    foreach (var entry in entries)
                    {
                        WriteString(writer, entry.Key);
                        Write(writer, entry.Value);
                    }
                    break;
                case Array array:
                    writer.Write((byte)Tag.Array);
                    writer.Write(array.Length);
                    foreach (var element in array)
                    {
                        Write(writer, FromObject(element));
                    }
                    break;
                default:
                    var converted = FromObject(value);
                    if (converted is Reference)
                    {
                        Write(writer, converted);
                        break;
                    }
                    throw new NotSupportedException("The store cannot serialize a value of type " + value.GetType() + ".");
            }
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            writer.Write(value.Length);
            writer.Write(value.ToCharArray());
        }

        internal static object ReadValue(IStream stream) => Read(new StreamReader(stream));

        private static object Read(StreamReader reader)
        {
            var tag = (Tag)reader.Bytes(1)[0];
            switch (tag)
            {
                case Tag.Null: return null;
                case Tag.String: return reader.String();
                case Tag.Boolean: return reader.Bytes(1)[0] != 0;
                case Tag.Int32: return BitConverter.ToInt32(reader.Bytes(4), 0);
                case Tag.Int64: return BitConverter.ToInt64(reader.Bytes(8), 0);
                case Tag.Double: return BitConverter.ToDouble(reader.Bytes(8), 0);
                case Tag.Bytes: return reader.Bytes(BitConverter.ToInt32(reader.Bytes(4), 0));
                case Tag.DateTime: return DateTime.FromBinary(BitConverter.ToInt64(reader.Bytes(8), 0));
                case Tag.Guid: return new Guid(reader.Bytes(16));
                case Tag.UInt32: return BitConverter.ToUInt32(reader.Bytes(4), 0);
                case Tag.UInt64: return BitConverter.ToUInt64(reader.Bytes(8), 0);
                case Tag.Int16: return BitConverter.ToInt16(reader.Bytes(2), 0);
                case Tag.UInt16: return BitConverter.ToUInt16(reader.Bytes(2), 0);
                case Tag.Byte: return reader.Bytes(1)[0];
                case Tag.SByte: return (sbyte)reader.Bytes(1)[0];
                case Tag.Single: return BitConverter.ToSingle(reader.Bytes(4), 0);
                case Tag.Decimal: return new BinaryReader(new MemoryStream(reader.Bytes(16))).ReadDecimal();
                case Tag.Char: return (char)BitConverter.ToUInt16(reader.Bytes(2), 0);
                case Tag.Array:
                    var array = new object[BitConverter.ToInt32(reader.Bytes(4), 0)];
                    for (var i = 0; i < array.Length; i++)
                    {
                        array[i] = Read(reader);
                    }
                    return array;
                case Tag.Dictionary:
                    var dictionary = new ProxyDictionary();
                    var count = BitConverter.ToInt32(reader.Bytes(4), 0);
                    for (var i = 0; i < count; i++)
                    {
                        var key = reader.String();
                        dictionary.Set(key, Read(reader));
                    }
                    return new Reference(dictionary.CreateInterface());
                default:
                    throw new InvalidDataException("Unknown value tag " + tag + ".");
            }
        }

        private sealed class StreamReader
        {
            private readonly IStream _stream;

            public StreamReader(IStream stream) => _stream = stream;

            public byte[] Bytes(int count)
            {
                var bytes = new byte[count];
                var read = Marshal.AllocHGlobal(4);
                try
                {
                    var offset = 0;
                    while (offset < count)
                    {
                        var chunk = new byte[count - offset];
                        _stream.Read(chunk, chunk.Length, read);
                        var n = Marshal.ReadInt32(read);
                        if (n <= 0)
                            throw new EndOfStreamException();

                        Array.Copy(chunk, 0, bytes, offset, n);
                        offset += n;
                    }
                    return bytes;
                }
                finally
                {
                    Marshal.FreeHGlobal(read);
                }
            }

            public string String() => Encoding.Unicode.GetString(Bytes(2 * BitConverter.ToInt32(Bytes(4), 0)));
        }

        // the vtable: IUnknown, then IValviVanDictionary's methods in their order
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int Method0(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int Method1(IntPtr self, IntPtr a);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int Method2(IntPtr self, IntPtr a, IntPtr b);

        private static readonly Delegate[] _methods =
        {
            new Method2((self, riid, ppv) =>
            {
                var iid = Marshal.PtrToStructure<Guid>(riid);
                if (iid != IID_IUnknown && iid != IID_IValviVanDictionary)
                {
                    Marshal.WriteIntPtr(ppv, IntPtr.Zero);
                    return E_NOINTERFACE;
                }
                Marshal.WriteIntPtr(ppv, Of(self).CreateInterface());
                return Proxy.S_OK;
            }),
            new Method0(self => { lock (_objects) { return ++Of(self)._references; } }),
            new Method0(self =>
            {
                lock (_objects)
                {
                    var dictionary = Of(self);
                    if (--dictionary._references > 0)
                        return dictionary._references;

                    _objects.Remove(self);
                    Marshal.FreeHGlobal(self);
                    dictionary._pointer = IntPtr.Zero;
                    foreach (var kv in dictionary.Snapshot())
                    {
                        (kv.Value as Reference)?.Let(r => Marshal.Release(r.Pointer));
                    }
                    return 0;
                }
            }),
            new Method2((self, name, value) => // GetValue
            {
                var key = Marshal.PtrToStringUni(name);
                var entry = Of(self).Snapshot().FirstOrDefault(kv => kv.Key == key);
                if (entry.Key == null)
                {
                    Variants.Clear(value);
                    return Proxy.S_FALSE;
                }
                return Guard(() => WriteVariant(value, entry.Value));
            }),
            new Method2((self, name, value) => Guard(() => Of(self).Set(Marshal.PtrToStringUni(name), FromVariant(value)))), // SetValue
            new Method1((self, count) => { Marshal.WriteInt32(count, Of(self).Snapshot().Count); return Proxy.S_OK; }), // GetCount
            new Method1((self, name) => // RemoveValue
            {
                var dictionary = Of(self);
                var key = Marshal.PtrToStringUni(name);
                lock (dictionary._values)
                {
                    var index = dictionary._values.FindIndex(kv => kv.Key == key);
                    if (index < 0)
                        return Proxy.S_FALSE;

                    (dictionary._values[index].Value as Reference)?.Let(r => Marshal.Release(r.Pointer));
                    dictionary._values.RemoveAt(index);
                    return Proxy.S_OK;
                }
            }),
            new Method0(self => // Clear
            {
                var dictionary = Of(self);
                lock (dictionary._values)
                {
                    foreach (var kv in dictionary._values)
                    {
                        (kv.Value as Reference)?.Let(r => Marshal.Release(r.Pointer));
                    }
                    dictionary._values.Clear();
                }
                return Proxy.S_OK;
            }),
            new Method1((self, keys) => Guard(() => WriteVariant(keys, Of(self).Snapshot().Select(kv => kv.Key).ToArray()))), // GetKeys
            new Method1((self, values) => Guard(() => WriteVariant(values, Of(self).Snapshot().Select(kv => kv.Value).ToArray()))), // GetValues
            new Method2((self, keys, values) => Guard(() => // GetKeysAndValues
            {
                var snapshot = Of(self).Snapshot();
                WriteVariant(keys, snapshot.Select(kv => kv.Key).ToArray());
                WriteVariant(values, snapshot.Select(kv => kv.Value).ToArray());
            })),
            new Method1((self, name) => // Contains
            {
                var key = Marshal.PtrToStringUni(name);
                return Of(self).Snapshot().Any(kv => kv.Key == key) ? Proxy.S_OK : Proxy.S_FALSE;
            }),
            new Method1((self, stream) => Guard(() => // Serialize
            {
                var reference = new Reference(Of(self).CreateInterface());
                try
                {
                    WriteValue(Stream(stream), reference);
                }
                finally
                {
                    Marshal.Release(reference.Pointer);
                }
            })),
        };

        private static IntPtr CreateVtable()
        {
            var vtable = Marshal.AllocHGlobal(_methods.Length * IntPtr.Size);
            for (var i = 0; i < _methods.Length; i++)
            {
                Marshal.WriteIntPtr(vtable, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(_methods[i]));
            }
            return vtable;
        }
    }

    /// <summary>VARIANT buffers of the stand-ins.</summary>
    internal static class Variants
    {
        public static readonly int Size = 8 + 2 * IntPtr.Size;

        public static IntPtr Alloc()
        {
            var variant = Marshal.AllocHGlobal(Size);
            Clear(variant);
            return variant;
        }

        /// <summary>Empties the buffer (VT_EMPTY) without freeing what it held.</summary>
        public static void Clear(IntPtr variant)
        {
            for (var i = 0; i < Size; i++)
            {
                Marshal.WriteByte(variant, i, 0);
            }
        }

        /// <summary>
        /// Before the buffer is freed, only the contents of VT_UNKNOWN, VT_DISPATCH and VT_BSTR are
        /// released. VariantClear, by contrast, also destroys the SAFEARRAY of a VT_ARRAY value.
        /// </summary>
        public static void Free(IntPtr variant)
        {
            int vt = (ushort)Marshal.ReadInt16(variant);
            if (vt == 13 || vt == 9)
            {
                var unknown = Marshal.ReadIntPtr(variant, 8);
                if (unknown != IntPtr.Zero)
                    Marshal.Release(unknown);
            }
            else if (vt == 8)
            {
                Marshal.FreeBSTR(Marshal.ReadIntPtr(variant, 8));
            }
            Marshal.FreeHGlobal(variant);
        }
    }

    internal static class LetExtension
    {
        public static void Let<T>(this T value, Action<T> action) => action(value);
    }
}
