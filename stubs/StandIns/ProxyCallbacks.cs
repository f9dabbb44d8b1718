// Part of the proxy stand-in's transport (ProxyTransport.cs): builds the native arguments of one request
// for the callback table IpcServer gave to IpcStartServer, calls the callback through its function pointer,
// and writes the reply's out values. What the callback returns in the proxy's ownership (task-allocator
// strings and pidls, store references) is freed here, as the proxy would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace StandIns
{
    internal static class Callbacks
    {
        /// <summary>The callback table's entries, by index.</summary>
        public static readonly string[] Names =
        {
            "Licensing", "Command", "DictionaryCommand", "FolderEnumInit", "FolderEnumNext", "FolderGetColumn",
            "FolderGetDefaultColumnState", "FolderGetPaneState", "FolderParseDisplayName", "ItemGetDisplayName",
            "ItemGetAttributes", "ItemGetProperty", "ItemGetPropertyValue", "ItemSetPropertyValue", "ItemIsPropertyWritable",
            "ItemCompare", "ItemStreamInit", "ItemStreamStat", "ItemStreamRead", "ItemStreamSeek", "IconGetLocation",
            "ImageGetLocation",
        };

        public static string Invoke(int index, IntPtr fn, IntPtr call, string[] r)
        {
            var c = call.ToInt64();
            var native = new Native();
            try
            {
                int hr;
                switch (index)
                {
                    case 0: // Licensing(BOOL hasExpired, IValviVanDictionary* data)
                        return Codec.Hr(Interop.CallInt(fn, Codec.Int(r[1]), native.Dictionary(r[2])));

                    case 1: // Command(call, cookie, command, pidl, INT64* value)
                    {
                        var value = native.Int64(Codec.Int(r[4]));
                        hr = Interop.CallInt(fn, c, Codec.Int(r[1]), Codec.Int(r[2]), native.Pidl(r[3]), value.ToInt64());
                        return Reply(hr, Marshal.ReadInt64(value));
                    }

                    case 2: // DictionaryCommand(call, command, pidl, input, IValviVanDictionary** output)
                    {
                        var output = native.Pointer();
                        hr = Interop.CallInt(fn, c, Codec.Int(r[1]), native.Pidl(r[2]), native.Dictionary(r[3]), output.ToInt64());
                        var result = Marshal.ReadIntPtr(output);
                        string store = Codec.Null;
                        if (result != IntPtr.Zero)
                        {
                            var reference = new ProxyDictionary.Reference(result);
                            store = Codec.Dictionary(Plain(reference.Read()));
                            Marshal.Release(result);
                        }
                        return Reply(hr, store);
                    }

                    case 3: // FolderEnumInit(call, cookie, pidl, hwnd, SHCONTF)
                        return Codec.Hr(Interop.CallInt(fn, c, Codec.Int(r[1]), native.Pidl(r[2]), Codec.Int(r[3]), Codec.Int(r[4])));

                    case 4: // FolderEnumNext(call, cookie, requested, ITEMIDLIST** childIds, int* fetched)
                    {
                        var requested = (int)Codec.Int(r[2]);
                        var ids = native.Alloc(Math.Max(1, requested) * IntPtr.Size);
                        var fetched = native.Int32(0);
                        hr = Interop.CallInt(fn, c, Codec.Int(r[1]), requested, ids.ToInt64(), fetched.ToInt64());
                        var count = hr < 0 ? 0 : Math.Min(Marshal.ReadInt32(fetched), requested);
                        var children = new List<string>();
                        for (var i = 0; i < count; i++)
                        {
                            var child = Marshal.ReadIntPtr(ids, i * IntPtr.Size);
                            children.Add(Codec.Pidl(child));
                            Marshal.FreeCoTaskMem(child);
                        }
                        return Reply(hr, count + (children.Count > 0 ? " " + string.Join(" ", children) : string.Empty));
                    }

                    case 5: // FolderGetColumn(call, pidl, column, PROPERTYKEY* key)
                    case 11: // ItemGetProperty(call, cookie, pidl, index, PROPERTYKEY* key)
                    {
                        var key = native.Alloc(20);
                        hr = index == 5
                            ? Interop.CallInt(fn, c, native.Pidl(r[1]), Codec.Int(r[2]), key.ToInt64())
                            : Interop.CallInt(fn, c, Codec.Int(r[1]), native.Pidl(r[2]), Codec.Int(r[3]), key.ToInt64());
                        return Reply(hr, Codec.Key(Marshal.PtrToStructure<Guid>(key), Marshal.ReadInt32(key, 16)));
                    }

                    case 6: // FolderGetDefaultColumnState(call, pidl, column, int* SHCOLSTATE)
                    {
                        var state = native.Int32(0);
                        hr = Interop.CallInt(fn, c, native.Pidl(r[1]), Codec.Int(r[2]), state.ToInt64());
                        return Reply(hr, Marshal.ReadInt32(state));
                    }

                    case 7: // FolderGetPaneState(call, pidl, GUID* pane, int* state)
                    {
                        var pane = native.Guid(Guid.Parse(r[2]));
                        var state = native.Int32(0);
                        hr = Interop.CallInt(fn, c, native.Pidl(r[1]), pane.ToInt64(), state.ToInt64());
                        return Reply(hr, Marshal.ReadInt32(state));
                    }

                    case 8: // FolderParseDisplayName(call, pidl, hwnd, IBindCtx*, name, int* eaten, ITEMIDLIST** relative, int* SFGAO)
                    {
                        var eaten = native.Int32(0);
                        var relative = native.Pointer();
                        var attributes = native.Int32((int)Codec.Int(r[4]));
                        hr = Interop.CallInt(fn, c, native.Pidl(r[1]), Codec.Int(r[2]), 0, native.String(Codec.Unstr(r[3])), eaten.ToInt64(), relative.ToInt64(), attributes.ToInt64());
                        var pidl = Marshal.ReadIntPtr(relative);
                        var text = Codec.Pidl(pidl);
                        Marshal.FreeCoTaskMem(pidl);
                        return Reply(hr, Marshal.ReadInt32(eaten) + " " + text + " " + Hex32(Marshal.ReadInt32(attributes)));
                    }

                    case 9: // ItemGetDisplayName(call, pidl, SHGDNF, LPWSTR* name)
                    {
                        var name = native.Pointer();
                        hr = Interop.CallInt(fn, c, native.Pidl(r[1]), Codec.Int(r[2]), name.ToInt64());
                        return Reply(hr, Codec.Str(TakeString(name)));
                    }

                    case 10: // ItemGetAttributes(call, pidl, int* SFGAO)
                    {
                        var attributes = native.Int32((int)Codec.Int(r[2]));
                        hr = Interop.CallInt(fn, c, native.Pidl(r[1]), attributes.ToInt64());
                        return Reply(hr, Hex32(Marshal.ReadInt32(attributes)));
                    }

                    case 12: // ItemGetPropertyValue(call, cookie, pidl, PROPERTYKEY*, PROPVARIANT*)
                    {
                        var value = native.PropVariant(null);
                        hr = Interop.CallInt(fn, c, Codec.Int(r[1]), native.Pidl(r[2]), native.Key(r[3], r[4]), value.ToInt64());
                        return Reply(hr, PropVariants.Format(value));
                    }

                    case 13: // ItemSetPropertyValue(call, cookie, pidl, PROPERTYKEY*, PROPVARIANT*)
                        return Codec.Hr(Interop.CallInt(fn, c, Codec.Int(r[1]), native.Pidl(r[2]), native.Key(r[3], r[4]), native.PropVariant(r[5]).ToInt64()));

                    case 14: // ItemIsPropertyWritable(call, cookie, pidl, PROPERTYKEY*, BOOL*)
                    {
                        var writable = native.Int32(0);
                        hr = Interop.CallInt(fn, c, Codec.Int(r[1]), native.Pidl(r[2]), native.Key(r[3], r[4]), writable.ToInt64());
                        return Reply(hr, Marshal.ReadInt32(writable) != 0 ? "1" : "0");
                    }

                    case 15: // ItemCompare(call, pidl1, pidl2, SHCIDS)
                        return Codec.Hr(Interop.CallInt(fn, c, native.Pidl(r[1]), native.Pidl(r[2]), Codec.Int(r[3])));

                    case 16: // ItemStreamInit(call, cookie, pidl)
                        return Codec.Hr(Interop.CallInt(fn, c, Codec.Int(r[1]), native.Pidl(r[2])));

                    case 17: // ItemStreamStat(call, cookie, STATSTG*)
                    {
                        var stat = native.Alloc(Marshal.SizeOf<STATSTG>());
                        hr = Interop.CallInt(fn, c, Codec.Int(r[1]), stat.ToInt64());
                        var s = Marshal.PtrToStructure<STATSTG>(stat);
                        Marshal.DestroyStructure<STATSTG>(stat); // the name freed as the runtime's StructureToPtr allocated it
                        return Reply(hr, string.Join(" ", Codec.Str(s.pwcsName), s.cbSize, Time(s.mtime), Time(s.ctime), Time(s.atime), Hex32(s.grfMode), s.type));
                    }

                    case 18: // ItemStreamRead(call, cookie, BYTE* buffer, count, int* read)
                    {
                        var count = (int)Codec.Int(r[2]);
                        var buffer = native.Alloc(Math.Max(1, count));
                        var read = native.Int32(0);
                        hr = Interop.CallInt(fn, c, Codec.Int(r[1]), buffer.ToInt64(), count, read.ToInt64());
                        var bytes = new byte[Math.Max(0, Math.Min(count, Marshal.ReadInt32(read)))];
                        Marshal.Copy(buffer, bytes, 0, bytes.Length);
                        return Reply(hr, bytes.Length + " " + Codec.Hex(bytes));
                    }

                    case 19: // ItemStreamSeek(call, cookie, INT64 offset, origin, INT64* position)
                    {
                        var position = native.Int64(0);
                        hr = Interop.CallInt(fn, c, Codec.Int(r[1]), Codec.Int(r[2]), Codec.Int(r[3]), position.ToInt64());
                        return Reply(hr, Marshal.ReadInt64(position));
                    }

                    case 20: // IconGetLocation(call, pidl, GILIN, LPWSTR* path, int* index, int* GILOUT)
                    {
                        var path = native.Pointer();
                        var icon = native.Int32(0);
                        var options = native.Int32(0);
                        hr = Interop.CallInt(fn, c, native.Pidl(r[1]), Codec.Int(r[2]), path.ToInt64(), icon.ToInt64(), options.ToInt64());
                        return Reply(hr, Codec.Str(TakeString(path)) + " " + Marshal.ReadInt32(icon) + " " + Hex32(Marshal.ReadInt32(options)));
                    }

                    case 21: // ImageGetLocation(call, pidl, width, height, colorDepth, int* IEIFLAG, LPWSTR* path, int* priority)
                    {
                        var options = native.Int32((int)Codec.Int(r[5]));
                        var path = native.Pointer();
                        var priority = native.Int32(0);
                        hr = Interop.CallInt(fn, c, native.Pidl(r[1]), Codec.Int(r[2]), Codec.Int(r[3]), Codec.Int(r[4]), options.ToInt64(), path.ToInt64(), priority.ToInt64());
                        return Reply(hr, Hex32(Marshal.ReadInt32(options)) + " " + Codec.Str(TakeString(path)) + " " + Marshal.ReadInt32(priority));
                    }

                    default:
                        return Codec.Hr(Proxy.E_NOTIMPL);
                }
            }
            finally
            {
                native.Free();
            }
        }

        private static string Reply(int hr, object values) => hr < 0 ? Codec.Hr(hr) : Codec.Hr(hr) + " " + Convert.ToString(values, CultureInfo.InvariantCulture);

        private static string Hex32(int value) => "0x" + value.ToString("X8");

        private static string Time(long fileTime) => fileTime <= 0 ? Codec.Null : DateTime.FromFileTimeUtc(fileTime).ToString("o", CultureInfo.InvariantCulture);

        private static string TakeString(IntPtr slot)
        {
            var p = Marshal.ReadIntPtr(slot);
            if (p == IntPtr.Zero)
                return null;

            var s = Marshal.PtrToStringUni(p);
            Marshal.FreeCoTaskMem(p);
            return s;
        }

        // nested stores as lists, for the reply's text form
        private static List<KeyValuePair<string, object>> Plain(List<KeyValuePair<string, object>> entries) =>
            entries.Select(kv => new KeyValuePair<string, object>(kv.Key, Plain(kv.Value))).ToList();

        private static object Plain(object value)
        {
            if (value is ProxyDictionary.Reference reference)
                return Plain(reference.Read());

            if (value is object[] array && array.GetType() == typeof(object[]))
                return array.Select(Plain).ToArray();

            return value;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct STATSTG
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwcsName;
            public int type;
            public long cbSize;
            public long mtime;
            public long ctime;
            public long atime;
            public int grfMode;
            public int grfLocksSupported;
            public Guid clsid;
            public int grfStateBits;
            public int reserved;
        }

        /// <summary>The unmanaged memory of one call, freed after it.</summary>
        private sealed class Native
        {
            private readonly List<IntPtr> _hglobal = new List<IntPtr>();
            private readonly List<IntPtr> _taskMem = new List<IntPtr>();
            private readonly List<IntPtr> _propVariants = new List<IntPtr>();
            private readonly List<IntPtr> _unknowns = new List<IntPtr>();

            public IntPtr Alloc(int size)
            {
                var p = Marshal.AllocHGlobal(size);
                for (var i = 0; i < size; i++)
                {
                    Marshal.WriteByte(p, i, 0);
                }
                _hglobal.Add(p);
                return p;
            }

            public IntPtr Pointer() => Alloc(IntPtr.Size);

            public IntPtr Int32(int value)
            {
                var p = Alloc(4);
                Marshal.WriteInt32(p, value);
                return p;
            }

            public IntPtr Int64(long value)
            {
                var p = Alloc(8);
                Marshal.WriteInt64(p, value);
                return p;
            }

            public IntPtr Guid(Guid value)
            {
                var p = Alloc(16);
                Marshal.StructureToPtr(value, p, false);
                return p;
            }

            public long Key(string formatId, string id)
            {
                var p = Alloc(20);
                Marshal.StructureToPtr(System.Guid.Parse(formatId), p, false);
                Marshal.WriteInt32(p, 16, (int)Codec.Int(id));
                return p.ToInt64();
            }

            public long String(string value)
            {
                if (value == null)
                    return 0;

                var p = Marshal.StringToCoTaskMemUni(value);
                _taskMem.Add(p);
                return p.ToInt64();
            }

            public long Pidl(string token)
            {
                var p = Codec.AllocPidl(token);
                if (p != IntPtr.Zero)
                    _taskMem.Add(p);

                return p.ToInt64();
            }

            /// <summary>A store for the callback (zero for "-"), released after the call.</summary>
            public long Dictionary(string token)
            {
                var entries = Codec.Undictionary(token);
                if (entries == null)
                    return 0;

                var dictionary = new ProxyDictionary();
                foreach (var entry in entries)
                {
                    dictionary.Set(entry.Key, ToStore(entry.Value));
                }
                var p = dictionary.CreateInterface();
                _unknowns.Add(p);
                return p.ToInt64();
            }

            private static object ToStore(object value)
            {
                if (value is List<KeyValuePair<string, object>> nested)
                {
                    var dictionary = new ProxyDictionary();
                    foreach (var entry in nested)
                    {
                        dictionary.Set(entry.Key, ToStore(entry.Value));
                    }
                    return new ProxyDictionary.Reference(dictionary.CreateInterface());
                }

                if (value is object[] array && array.GetType() == typeof(object[])) // not a string[]
                    return array.Select(ToStore).ToArray();

                return value;
            }

            public IntPtr PropVariant(string token)
            {
                var p = Alloc(Variants.Size);
                if (token != null)
                    PropVariants.Write(p, Codec.Unvalue(token), token.Substring(0, token.IndexOf(':')));

                _propVariants.Add(p);
                return p;
            }

            public void Free()
            {
                foreach (var p in _propVariants)
                {
                    PropVariants.Clear(p);
                }
                foreach (var p in _unknowns)
                {
                    Marshal.Release(p);
                }
                foreach (var p in _taskMem)
                {
                    Marshal.FreeCoTaskMem(p);
                }
                foreach (var p in _hglobal)
                {
                    Marshal.FreeHGlobal(p);
                }
            }
        }
    }

    /// <summary>PROPVARIANTs in unmanaged memory, to and from their type:value text.</summary>
    internal static class PropVariants
    {
        private const int DataOffset = 8;
        private static readonly Dictionary<string, int> _types = new Dictionary<string, int>
        {
            ["empty"] = 0, ["null"] = 1, ["i2"] = 2, ["i4"] = 3, ["r4"] = 4, ["r8"] = 5, ["bstr"] = 8, ["bool"] = 11,
            ["i1"] = 16, ["ui1"] = 17, ["ui2"] = 18, ["ui4"] = 19, ["i8"] = 20, ["ui8"] = 21, ["str"] = 31,
            ["date"] = 64, ["blob"] = 65, ["clsid"] = 72, ["strs"] = 0x101F,
        };

        public static void Write(IntPtr p, object value, string type)
        {
            if (!_types.TryGetValue(type, out var vt))
                throw new FormatException("A PROPVARIANT has no type '" + type + "'.");

            Marshal.WriteInt16(p, (short)vt);
            var data = p + DataOffset;
            switch (type)
            {
                case "empty": case "null": break;
                case "i1": case "ui1": Marshal.WriteByte(data, Convert.ToByte(Convert.ToInt64(value) & 0xFF)); break;
                case "i2": case "ui2": Marshal.WriteInt16(data, unchecked((short)Convert.ToInt64(value))); break;
                case "i4": case "ui4": Marshal.WriteInt32(data, unchecked((int)Convert.ToInt64(value))); break;
                case "i8": Marshal.WriteInt64(data, (long)value); break;
                case "ui8": Marshal.WriteInt64(data, unchecked((long)(ulong)value)); break;
                case "r4": Marshal.StructureToPtr((float)value, data, false); break;
                case "r8": Marshal.WriteInt64(data, BitConverter.DoubleToInt64Bits((double)value)); break;
                case "bool": Marshal.WriteInt16(data, (bool)value ? (short)-1 : (short)0); break;
                case "str": Marshal.WriteIntPtr(data, Marshal.StringToCoTaskMemUni((string)value)); break;
                case "bstr": Marshal.WriteIntPtr(data, Marshal.StringToBSTR((string)value)); break;
                case "date": Marshal.WriteInt64(data, ((DateTime)value).ToFileTimeUtc()); break;
                case "clsid":
                    var guid = Marshal.AllocCoTaskMem(16);
                    Marshal.StructureToPtr((Guid)value, guid, false);
                    Marshal.WriteIntPtr(data, guid);
                    break;
                case "blob":
                    var bytes = (byte[])value;
                    var blob = Marshal.AllocCoTaskMem(Math.Max(1, bytes.Length));
                    Marshal.Copy(bytes, 0, blob, bytes.Length);
                    Marshal.WriteInt32(data, bytes.Length);
                    Marshal.WriteIntPtr(data + IntPtr.Size, blob);
                    break;
                case "strs":
                    var strings = (string[])value;
                    var elements = Marshal.AllocCoTaskMem(Math.Max(1, strings.Length) * IntPtr.Size);
                    for (var i = 0; i < strings.Length; i++)
                    {
                        Marshal.WriteIntPtr(elements, i * IntPtr.Size, Marshal.StringToCoTaskMemUni(strings[i]));
                    }
                    Marshal.WriteInt32(data, strings.Length);
                    Marshal.WriteIntPtr(data + IntPtr.Size, elements);
                    break;
            }
        }

        public static string Format(IntPtr p)
        {
            int vt = (ushort)Marshal.ReadInt16(p);
            var data = p + DataOffset;
            switch (vt)
            {
                case 0: return "empty:";
                case 1: return "null:";
                case 2: return "i2:" + Marshal.ReadInt16(data);
                case 3: case 22: return "i4:" + Marshal.ReadInt32(data);
                case 4: return "r4:" + Marshal.PtrToStructure<float>(data).ToString("R", CultureInfo.InvariantCulture);
                case 5: return "r8:" + BitConverter.Int64BitsToDouble(Marshal.ReadInt64(data)).ToString("R", CultureInfo.InvariantCulture);
                case 8: return "bstr:" + Codec.Str(Marshal.PtrToStringBSTR(Marshal.ReadIntPtr(data)));
                case 10: return "i4:" + Marshal.ReadInt32(data); // VT_ERROR
                case 11: return "bool:" + (Marshal.ReadInt16(data) != 0 ? "1" : "0");
                case 16: return "i1:" + (sbyte)Marshal.ReadByte(data);
                case 17: return "ui1:" + Marshal.ReadByte(data);
                case 18: return "ui2:" + (ushort)Marshal.ReadInt16(data);
                case 19: case 23: return "ui4:" + (uint)Marshal.ReadInt32(data);
                case 20: return "i8:" + Marshal.ReadInt64(data);
                case 21: return "ui8:" + (ulong)Marshal.ReadInt64(data);
                case 30: return "str:" + Codec.Str(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(data)));
                case 31: return "str:" + Codec.Str(Marshal.PtrToStringUni(Marshal.ReadIntPtr(data)));
                case 64: return "date:" + DateTime.FromFileTimeUtc(Marshal.ReadInt64(data)).ToString("o", CultureInfo.InvariantCulture);
                case 65:
                    var bytes = new byte[Marshal.ReadInt32(data)];
                    Marshal.Copy(Marshal.ReadIntPtr(data + IntPtr.Size), bytes, 0, bytes.Length);
                    return "blob:" + Codec.Hex(bytes);
                case 72: return "clsid:" + Marshal.PtrToStructure<Guid>(Marshal.ReadIntPtr(data)).ToString("B");
                case 0x101F:
                    var count = Marshal.ReadInt32(data);
                    var elements = Marshal.ReadIntPtr(data + IntPtr.Size);
                    return "strs:" + string.Join(",", Enumerable.Range(0, count).Select(i => Codec.Str(Marshal.PtrToStringUni(Marshal.ReadIntPtr(elements, i * IntPtr.Size)))));
                default: return "vt" + vt + ":";
            }
        }

        /// <summary>Frees what the PROPVARIANT owns (task-allocator memory, BSTRs, interfaces) and empties it.</summary>
        public static void Clear(IntPtr p)
        {
            int vt = (ushort)Marshal.ReadInt16(p);
            var data = p + DataOffset;
            switch (vt)
            {
                case 8: Marshal.FreeBSTR(Marshal.ReadIntPtr(data)); break;
                case 9: case 13: if (Marshal.ReadIntPtr(data) != IntPtr.Zero) Marshal.Release(Marshal.ReadIntPtr(data)); break;
                case 30: case 31: case 72: Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(data)); break;
                case 65: Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(data + IntPtr.Size)); break;
                case 0x101E:
                case 0x101F:
                    var elements = Marshal.ReadIntPtr(data + IntPtr.Size);
                    for (var i = 0; i < Marshal.ReadInt32(data); i++)
                    {
                        Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(elements, i * IntPtr.Size));
                    }
                    Marshal.FreeCoTaskMem(elements);
                    break;
                // A SAFEARRAY (VT_ARRAY) or a type not listed above, such as VT_CF or
                // VT_BLOB_OBJECT, is only emptied here. A vector other than of strings has just
                // its element array freed, not the BSTRs or other values it holds.
                // PropVariantClear frees all of these.
                default:
                    if ((vt & 0x1000) != 0)
                        Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(data + IntPtr.Size));
                    break;
            }
            Variants.Clear(p);
        }
    }
}
