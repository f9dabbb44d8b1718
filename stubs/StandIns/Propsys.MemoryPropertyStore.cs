// Stands in for propsys's PSCreateMemoryPropertyStore: an in-memory IPropertyStore that also loads
// a serialized property storage (IPersistSerializedPropStorage.SetPropertyStorage, the "1SPS"
// format: storages of { size, '1SPS', format id, values { size, id, reserved byte, typed value } }),
// and keeps values by name (IPropertyBag: Read, Write; what a bind context's property bag holds).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ValviVan.Core.WindowsPropertySystem;

namespace StandIns
{
    /// <summary>
    /// Keeps one Store per created object. Numbered values sit in its list, one entry per key, with
    /// new keys appended in order. Named values sit in a case-insensitive dictionary that only the
    /// IPropertyBag methods use. A serialized storage is parsed into the same list, so a loaded
    /// value replaces an earlier value with the same key.
    /// </summary>
    [StandInFor("propsys")]
    internal static class PropsysMemoryPropertyStore
    {
        private const int Signature = 0x53505331;
        private static readonly Guid IID_IPropertyStore = new Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99");
        private static readonly Guid IID_IPersistSerializedPropStorage = new Guid("e318ad57-0aa0-450f-aca5-6fab7103d917");
        private static readonly Guid IID_IPropertyBag = new Guid("55272a00-42cb-11ce-8135-00aa004bb851");

        // the format id of storages whose values are named, not numbered: an IPropertyStore skips them
        private static readonly Guid FMTID_Named = new Guid("d5cdd505-2e9c-101b-9397-08002b2cf9ae");

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int CreateFn(IntPtr riid, IntPtr ppv);

        // the values by key, and those by name
        private sealed class Store : List<KeyValuePair<PropertyKey, object>>
        {
            public readonly Dictionary<string, object> Named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        private static readonly CreateFn PSCreateMemoryPropertyStore = (riid, ppv) =>
            new NativeComObject(new Store())
                .Add(IID_IPropertyStore,
                    new NativeComObject.Method1((self, pcount) =>
                    {
                        Marshal.WriteInt32(pcount, Values(self).Count);
                        return NativeComObject.S_OK;
                    }),
                    new NativeComObject.Method2((self, index, pkey) =>
                    {
                        var values = Values(self);
                        int i = NativeComObject.Int(index);
                        if (i < 0 || i >= values.Count)
                            return NativeComObject.E_INVALIDARG;

                        Marshal.StructureToPtr(values[i].Key, pkey, false);
                        return NativeComObject.S_OK;
                    }),
                    new NativeComObject.Method2((self, pkey, pv) =>
                    {
                        var key = Marshal.PtrToStructure<PropertyKey>(pkey);
                        // the caller owns and clears what the variant holds
                        Marshal.StructureToPtr(new PropVariant(Values(self).FirstOrDefault(v => v.Key == key).Value), pv, false);
                        return NativeComObject.S_OK;
                    }),
                    new NativeComObject.Method2((self, pkey, pv) =>
                    {
                        var variant = new PropVariant(); // a view of the caller's variant: its value is copied
                        Marshal.PtrToStructure(pv, variant);
                        Set(Values(self), Marshal.PtrToStructure<PropertyKey>(pkey), variant.Value);
                        return NativeComObject.S_OK;
                    }),
                    new NativeComObject.Method(self => NativeComObject.S_OK))
                .Add(IID_IPersistSerializedPropStorage,
                    new NativeComObject.Method1((self, flags) => NativeComObject.S_OK),
                    new NativeComObject.Method2((self, psps, cb) =>
                    {
                        var bytes = new byte[NativeComObject.Int(cb)];
                        Marshal.Copy(psps, bytes, 0, bytes.Length);
                        try
                        {
                            Load(Values(self), new BinaryReader(new MemoryStream(bytes), Encoding.Unicode));
                            return NativeComObject.S_OK;
                        }
                        catch (Exception e) when (e is EndOfStreamException || e is InvalidDataException)
                        {
                            return NativeComObject.E_INVALIDARG;
                        }
                    }))
                .Add(IID_IPropertyBag,
                    new NativeComObject.Method3((self, name, pv, errorLog) =>
                    {
                        if (!NativeComObject.StateOf<Store>(self).Named.TryGetValue(Marshal.PtrToStringUni(name), out var value))
                            return NativeComObject.E_INVALIDARG; // as Windows's bags answer a name never written

                        Marshal.GetNativeVariantForObject(value, pv);
                        return NativeComObject.S_OK;
                    }),
                    new NativeComObject.Method2((self, name, pv) =>
                    {
                        NativeComObject.StateOf<Store>(self).Named[Marshal.PtrToStringUni(name)] = Marshal.GetObjectForNativeVariant(pv);
                        return NativeComObject.S_OK;
                    }))
                .Give(riid, ppv);

        private static List<KeyValuePair<PropertyKey, object>> Values(IntPtr self) => NativeComObject.StateOf<List<KeyValuePair<PropertyKey, object>>>(self);

        private static void Set(List<KeyValuePair<PropertyKey, object>> values, PropertyKey key, object value)
        {
            int index = values.FindIndex(v => v.Key == key);
            if (index >= 0)
            {
                values[index] = new KeyValuePair<PropertyKey, object>(key, value);
            }
            else
            {
                values.Add(new KeyValuePair<PropertyKey, object>(key, value));
            }
        }

        /// <summary>Reads storages up to the one of size 0 that ends them.</summary>
        private static void Load(List<KeyValuePair<PropertyKey, object>> values, BinaryReader reader)
        {
            for (int size; (size = reader.ReadInt32()) != 0;)
            {
                var end = reader.BaseStream.Position - 4 + size;
                if (size < 24 || reader.ReadInt32() != Signature)
                    throw new InvalidDataException();

                var formatId = new Guid(reader.ReadBytes(16));
                if (formatId == FMTID_Named)
                {
                    reader.BaseStream.Position = end;
                    continue;
                }

                for (int valueSize; (valueSize = reader.ReadInt32()) != 0;)
                {
                    var valueEnd = reader.BaseStream.Position - 4 + valueSize;
                    var id = reader.ReadInt32();
                    reader.ReadByte();
                    Set(values, new PropertyKey(formatId, id), ReadTyped(reader));
                    reader.BaseStream.Position = valueEnd;
                }

                if (reader.BaseStream.Position != end)
                    throw new InvalidDataException();
            }
        }

        /// <summary>A typed value: the type, 2 bytes of padding, the value (a vector as its count and items).</summary>
        private static object ReadTyped(BinaryReader reader)
        {
            var type = (PropertyType)reader.ReadUInt16();
            reader.ReadUInt16();
            if ((type & PropertyType.VT_VECTOR) == 0)
                return Read(type, reader);

            var items = Enumerable.Range(0, reader.ReadInt32()).Select(i => Read(type & ~PropertyType.VT_VECTOR, reader)).ToArray();
            var array = Array.CreateInstance(items.Length > 0 ? items[0].GetType() : typeof(object), items.Length);
            Array.Copy(items, array, items.Length);
            return array;
        }

        private static object Read(PropertyType type, BinaryReader reader)
        {
            switch (type)
            {
                case PropertyType.VT_EMPTY:
                case PropertyType.VT_NULL:
                    return null;
                case PropertyType.VT_LPWSTR:
                    var length = reader.ReadInt32(); // characters, with the ending null
                    var text = new string(reader.ReadChars(length)).TrimEnd('\0');
                    reader.ReadBytes(length * 2 % 4); // to a 4-byte boundary
                    return text;
                case PropertyType.VT_BOOL:
                    return reader.ReadInt32() != 0;
                case PropertyType.VT_I4:
                case PropertyType.VT_INT:
                    return reader.ReadInt32();
                case PropertyType.VT_UI4:
                case PropertyType.VT_UINT:
                    return reader.ReadUInt32();
                case PropertyType.VT_I8:
                    return reader.ReadInt64();
                case PropertyType.VT_UI8:
                    return reader.ReadUInt64();
                case PropertyType.VT_R8:
                    return reader.ReadDouble();
                case PropertyType.VT_FILETIME:
                    return DateTime.FromFileTime(reader.ReadInt64());
                case PropertyType.VT_CLSID:
                    return new Guid(reader.ReadBytes(16));
                // Any type not listed here makes the load fail with E_INVALIDARG, while propsys
                // also reads the other serializable types.
                default:
                    throw new InvalidDataException();
            }
        }
    }
}
