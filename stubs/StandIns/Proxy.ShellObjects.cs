// Stands in for the shell objects the product's native proxy makes for the server (IpcCreateDataObject and
// IpcCreateFileSystemBindData, Proxy.cs), native COM objects (NativeComObject.cs):
// - the shell's data object (IDataObject): SetData keeps a copy of each format's medium (HGLOBAL bytes, a
//   reference to an IStream; with fRelease the caller's medium is then released, as the callee owns it), a
//   format set again (same id, aspect and index) replaced; GetData and QueryGetData find a format by id,
//   aspect, index and medium type (DV_E_FORMATETC when the id is missing, DV_E_TYMED when only the medium
//   differs) and GetData hands a copy (a new HGLOBAL, or the stream with one more reference);
//   EnumFormatEtc lists the formats in the order they were first set (DATADIR_GET only); no advise sinks.
//   Made by SHCreateDataObject over an inner data object, it hands the formats whose id it lacks on to
//   it (GetData, QueryGetData) and lists them after its own.
// - the file system bind data (IFileSystemBindData2): the WIN32_FIND_DATAW, file id and junction class
//   id set on it, given back (GetJunctionCLSID fails while none is set).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ValviVan.Core.WindowsShell;

namespace StandIns
{
    internal static class ProxyShellObjects
    {
        private static readonly Guid IID_IDataObject = new Guid("0000010e-0000-0000-C000-000000000046");
        private static readonly Guid IID_IEnumFORMATETC = new Guid("00000103-0000-0000-C000-000000000046");
        private static readonly Guid IID_IFileSystemBindData = new Guid("01E18D10-4D8B-11d2-855D-006008059367");
        private static readonly Guid IID_IFileSystemBindData2 = new Guid("3acf075f-71db-4afa-81f0-3fc4fdf2a5b8");
        private const int S_FALSE = 1, E_FAIL = unchecked((int)0x80004005);
        private const int DV_E_FORMATETC = unchecked((int)0x80040064), DV_E_TYMED = unchecked((int)0x80040069), OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
        private const int DATADIR_GET = 1, TYMED_HGLOBAL = 1, TYMED_ISTREAM = 4;

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int Method4(IntPtr self, IntPtr a, IntPtr b, IntPtr c, IntPtr d);

        private sealed class Format
        {
            public FORMATETC Etc;
            public byte[] Data; // TYMED_HGLOBAL
            public IntPtr Stream; // TYMED_ISTREAM, one reference held
        }

        private sealed class Data : List<Format>
        {
            public IntPtr Inner; // SHCreateDataObject's inner data object, one reference held
        }

        private sealed class Enumerator
        {
            public FORMATETC[] Formats;
            public int Position;
        }

        private sealed class BindData
        {
            public byte[] FindData = new byte[Marshal.SizeOf<WIN32_FIND_DATA>()];
            public long FileId;
            public Guid? Junction;
        }

        /// <summary>IpcCreateDataObject: a new empty data object.</summary>
        public static int CreateDataObject(IntPtr result) => CreateDataObject(IntPtr.Zero, result);

        /// <summary>A new empty data object that hands the formats it does not hold on to <paramref name="inner"/>, if any.</summary>
        public static int CreateDataObject(IntPtr inner, IntPtr result) => Give(new NativeComObject(new Data { Inner = inner }).Add(IID_IDataObject,
            new NativeComObject.Method2(GetData), new NativeComObject.Method2(NotImplemented), new NativeComObject.Method1(QueryGetData),
            new NativeComObject.Method2(NotImplemented), new NativeComObject.Method3(SetData), new NativeComObject.Method2(EnumFormatEtc),
            new Method4((self, formatEtc, advf, sink, connection) => OLE_E_ADVISENOTSUPPORTED),
            new NativeComObject.Method1((self, connection) => OLE_E_ADVISENOTSUPPORTED),
            new NativeComObject.Method1((self, enumerator) => OLE_E_ADVISENOTSUPPORTED)), IID_IDataObject, result);

        /// <summary>IpcCreateFileSystemBindData: a new file system bind data object.</summary>
        public static int CreateFileSystemBindData(IntPtr result)
        {
            var setFindData = new NativeComObject.Method1((self, data) =>
            {
                Marshal.Copy(data, NativeComObject.StateOf<BindData>(self).FindData, 0, Marshal.SizeOf<WIN32_FIND_DATA>());
                return NativeComObject.S_OK;
            });
            var getFindData = new NativeComObject.Method1((self, data) =>
            {
                Marshal.Copy(NativeComObject.StateOf<BindData>(self).FindData, 0, data, Marshal.SizeOf<WIN32_FIND_DATA>());
                return NativeComObject.S_OK;
            });
            return Give(new NativeComObject(new BindData())
                .Add(IID_IFileSystemBindData2, setFindData, getFindData,
                    new NativeComObject.Method1((self, id) => { NativeComObject.StateOf<BindData>(self).FileId = id.ToInt64(); return NativeComObject.S_OK; }),
                    new NativeComObject.Method1((self, id) => { Marshal.WriteInt64(id, NativeComObject.StateOf<BindData>(self).FileId); return NativeComObject.S_OK; }),
                    new NativeComObject.Method1((self, clsid) => { NativeComObject.StateOf<BindData>(self).Junction = Marshal.PtrToStructure<Guid>(clsid); return NativeComObject.S_OK; }),
                    new NativeComObject.Method1((self, clsid) =>
                    {
                        var junction = NativeComObject.StateOf<BindData>(self).Junction;
                        Marshal.StructureToPtr(junction ?? Guid.Empty, clsid, false);
                        return junction == null ? E_FAIL : NativeComObject.S_OK;
                    }))
                .Add(IID_IFileSystemBindData, setFindData, getFindData), IID_IFileSystemBindData2, result);
        }

        private static int Give(NativeComObject obj, Guid iid, IntPtr result)
        {
            if (result == IntPtr.Zero)
                return NativeComObject.E_POINTER;

            var riid = Marshal.AllocHGlobal(16);
            try
            {
                Marshal.StructureToPtr(iid, riid, false);
                return obj.Give(riid, result);
            }
            finally
            {
                Marshal.FreeHGlobal(riid);
            }
        }

        private static int NotImplemented(IntPtr self, IntPtr a, IntPtr b) => NativeComObject.E_NOTIMPL;

        private static List<Format> Formats(IntPtr self) => NativeComObject.StateOf<List<Format>>(self);

        private static int Find(IntPtr self, IntPtr formatEtc, out Format found)
        {
            var etc = Marshal.PtrToStructure<FORMATETC>(formatEtc);
            lock (Formats(self))
            {
                var same = Formats(self).Where(f => f.Etc.cfFormat == etc.cfFormat && f.Etc.dwAspect == etc.dwAspect && (etc.lindex == -1 || f.Etc.lindex == etc.lindex)).ToList();
                found = same.FirstOrDefault(f => (f.Etc.tymed & etc.tymed) != 0);
                return found != null ? NativeComObject.S_OK : same.Count > 0 ? DV_E_TYMED : DV_E_FORMATETC;
            }
        }

        private static IntPtr Inner(IntPtr self) => NativeComObject.StateOf<Data>(self).Inner;

        private static int GetData(IntPtr self, IntPtr formatEtc, IntPtr medium)
        {
            var hr = Find(self, formatEtc, out var format);
            if (hr == DV_E_FORMATETC && Inner(self) != IntPtr.Zero)
                return NativeCall.Method(Inner(self), 3, formatEtc, medium); // GetData

            if (hr != NativeComObject.S_OK)
                return hr;

            var handle = format.Stream;
            if (format.Etc.tymed == TYMED.TYMED_HGLOBAL)
            {
                handle = Kernel32Global.Alloc(format.Data);
            }
            else
            {
                Marshal.AddRef(handle);
            }
            Marshal.WriteInt64(medium, Ole32StgMedium.Tymed, 0); // tymed and its padding
            Marshal.WriteInt32(medium, Ole32StgMedium.Tymed, (int)format.Etc.tymed);
            Marshal.WriteIntPtr(medium, Ole32StgMedium.Handle, handle);
            Marshal.WriteIntPtr(medium, Ole32StgMedium.Owner, IntPtr.Zero);
            return NativeComObject.S_OK;
        }

        private static int QueryGetData(IntPtr self, IntPtr formatEtc)
        {
            var hr = Find(self, formatEtc, out _);
            return hr == DV_E_FORMATETC && Inner(self) != IntPtr.Zero ? NativeCall.Method(Inner(self), 5, formatEtc) : hr; // QueryGetData
        }

        private static int SetData(IntPtr self, IntPtr formatEtc, IntPtr medium, IntPtr release)
        {
            var etc = Marshal.PtrToStructure<FORMATETC>(formatEtc);
            var tymed = Marshal.ReadInt32(medium, Ole32StgMedium.Tymed);
            var handle = Marshal.ReadIntPtr(medium, Ole32StgMedium.Handle);
            var format = new Format { Etc = etc };
            format.Etc.ptd = IntPtr.Zero;
            format.Etc.tymed = (TYMED)tymed;
            switch (tymed)
            {
                case TYMED_HGLOBAL:
                    format.Data = handle == IntPtr.Zero ? new byte[0] : Kernel32Global.Read(handle);
                    break;

                case TYMED_ISTREAM when handle != IntPtr.Zero:
                    Marshal.AddRef(handle);
                    format.Stream = handle;
                    break;

                default:
                    return DV_E_TYMED;
            }

            var formats = Formats(self);
            lock (formats)
            {
                var index = formats.FindIndex(f => f.Etc.cfFormat == etc.cfFormat && f.Etc.dwAspect == etc.dwAspect && f.Etc.lindex == etc.lindex);
                if (index < 0)
                {
                    formats.Add(format);
                }
                else
                {
                    if (formats[index].Stream != IntPtr.Zero)
                        Marshal.Release(formats[index].Stream);

                    formats[index] = format;
                }
            }

            if (NativeComObject.Int(release) != 0)
                Ole32StgMedium.ReleaseStgMedium(medium);

            return NativeComObject.S_OK;
        }

        private static int EnumFormatEtc(IntPtr self, IntPtr direction, IntPtr result)
        {
            if (NativeComObject.Int(direction) != DATADIR_GET)
                return NativeComObject.E_NOTIMPL;

            var formats = Formats(self);
            var inner = new List<FORMATETC>(); // then the inner object's formats whose id this one lacks
            if (Inner(self) != IntPtr.Zero && NativeCall.Method(Inner(self), 8, direction, result) == NativeComObject.S_OK) // EnumFormatEtc, into result until ours
            {
                var all = (IEnumFORMATETC)Marshal.GetObjectForIUnknown(Marshal.ReadIntPtr(result));
                Marshal.Release(Marshal.ReadIntPtr(result));
                var one = new FORMATETC[1];
                while (all.Next(1, one, null) == NativeComObject.S_OK)
                {
                    inner.Add(one[0]);
                }
            }
            lock (formats)
            {
                return Enumerate(formats.Select(f => f.Etc).Concat(inner.Where(i => !formats.Any(f => f.Etc.cfFormat == i.cfFormat))).ToArray(), 0, result);
            }
        }

        // the enumerator's methods in the slots where the runtime calls those of ComTypes.IEnumFORMATETC (Mono
        // declares them alphabetically: Clone, Next, Reset, Skip)
        private static int Enumerate(FORMATETC[] formats, int position, IntPtr result)
        {
            var methods = new Dictionary<string, Delegate>
            {
                ["Next"] = new NativeComObject.Method3((self, count, elements, fetched) =>
                {
                    var e = NativeComObject.StateOf<Enumerator>(self);
                    var n = Math.Min(NativeComObject.Int(count), e.Formats.Length - e.Position);
                    for (var i = 0; i < n; i++)
                    {
                        Marshal.StructureToPtr(e.Formats[e.Position++], elements + i * Marshal.SizeOf<FORMATETC>(), false);
                    }
                    if (fetched != IntPtr.Zero)
                        Marshal.WriteInt32(fetched, n);

                    return n == NativeComObject.Int(count) ? NativeComObject.S_OK : S_FALSE;
                }),
                ["Skip"] = new NativeComObject.Method1((self, count) =>
                {
                    var e = NativeComObject.StateOf<Enumerator>(self);
                    var n = Math.Min(NativeComObject.Int(count), e.Formats.Length - e.Position);
                    e.Position += n;
                    return n == NativeComObject.Int(count) ? NativeComObject.S_OK : S_FALSE;
                }),
                ["Reset"] = new NativeComObject.Method(self => { NativeComObject.StateOf<Enumerator>(self).Position = 0; return NativeComObject.S_OK; }),
                ["Clone"] = new NativeComObject.Method1((self, clone) =>
                {
                    var e = NativeComObject.StateOf<Enumerator>(self);
                    return Enumerate(e.Formats, e.Position, clone);
                }),
            };
            var slots = typeof(IEnumFORMATETC).GetMethods().OrderBy(Marshal.GetComSlotForMethodInfo).Select(m => methods[m.Name]).ToArray();
            return Give(new NativeComObject(new Enumerator { Formats = formats, Position = position }).Add(IID_IEnumFORMATETC, slots), IID_IEnumFORMATETC, result);
        }
    }
}
