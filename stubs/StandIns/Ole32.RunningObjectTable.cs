// Stands in for ole32's running object table in this process: GetRunningObjectTable (a native
// IRunningObjectTable, the library's interface being internal: Register, Revoke, IsRunning,
// GetObject and EnumRunning over an in-memory table keyed by the monikers' display names, compared
// without case as item monikers compare) and CreateItemMoniker (an item moniker, a managed object:
// IMoniker and IEnumMoniker are the framework's public interfaces), whose display name is its
// delimiter followed by its item.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace StandIns
{
    [StandInFor("ole32")]
    internal static class Ole32RunningObjectTable
    {
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int GetRunningObjectTableFn(int reserved, IntPtr pprot);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int CreateItemMonikerFn(string lpszDelim, string lpszItem, IntPtr ppmk);

        private static readonly GetRunningObjectTableFn GetRunningObjectTable = (reserved, pprot) =>
        {
            Marshal.WriteIntPtr(pprot, RunningObjects.Table);
            return NativeComObject.S_OK;
        };

        private static readonly CreateItemMonikerFn CreateItemMoniker = (lpszDelim, lpszItem, ppmk) =>
        {
            Marshal.WriteIntPtr(ppmk, Marshal.GetComInterfaceForObject(new ItemMoniker(lpszDelim, lpszItem), typeof(IMoniker)));
            return NativeComObject.S_OK;
        };
    }

    internal static class RunningObjects
    {
        private const int S_FALSE = 1;
        private const int MK_S_MONIKERALREADYREGISTERED = 0x000401E7;
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        private static readonly List<Entry> _entries = new List<Entry>();
        private static int _lastCookie;

        private sealed class Entry
        {
            public int Cookie;
            public string Name;
            public IMoniker Moniker;
            public IntPtr Object;
        }

        /// <summary>The table's IRunningObjectTable.</summary>
        public static readonly IntPtr Table = Create();

        private static IntPtr Create()
        {
            // The grfFlags argument is ignored here, so every registration is handled alike.
            // Ole32's table reads ROTFLAGS_REGISTRATIONKEEPSALIVE and ROTFLAGS_ALLOWANYCLIENT from
            // it.
            var register = new Shell32Namespace.Method4((self, grfFlags, punk, pmk, pdwRegister) =>
            {
                var moniker = Marshal.GetObjectForIUnknown(pmk) as IMoniker;
                if (punk == IntPtr.Zero || moniker == null)
                    return NativeComObject.E_INVALIDARG;

                Marshal.AddRef(punk);
                lock (_entries)
                {
                    var name = NameOf(moniker);
                    var registered = _entries.Any(e => e.Name == name);
                    _entries.Add(new Entry { Cookie = ++_lastCookie, Name = name, Moniker = moniker, Object = punk });
                    Marshal.WriteInt32(pdwRegister, _lastCookie);
                    return registered ? MK_S_MONIKERALREADYREGISTERED : NativeComObject.S_OK;
                }
            });
            var revoke = new NativeComObject.Method1((self, cookie) =>
            {
                Entry entry;
                lock (_entries)
                {
                    entry = _entries.FirstOrDefault(e => e.Cookie == NativeComObject.Int(cookie));
                    if (entry == null)
                        return NativeComObject.E_INVALIDARG;

                    _entries.Remove(entry);
                }
                Marshal.Release(entry.Object);
                return NativeComObject.S_OK;
            });
            var isRunning = new NativeComObject.Method1((self, pmk) => Find(pmk) != null ? NativeComObject.S_OK : S_FALSE);
            var getObject = new NativeComObject.Method2((self, pmk, ppunk) =>
            {
                var entry = Find(pmk);
                Marshal.WriteIntPtr(ppunk, IntPtr.Zero);
                if (entry == null)
                    return MK_E_UNAVAILABLE;

                Marshal.AddRef(entry.Object);
                Marshal.WriteIntPtr(ppunk, entry.Object);
                return NativeComObject.S_OK;
            });
            var enumRunning = new NativeComObject.Method1((self, ppenum) =>
            {
                lock (_entries)
                {
                    Marshal.WriteIntPtr(ppenum, Marshal.GetComInterfaceForObject(new MonikerEnumerator(_entries.Select(e => e.Moniker).ToList()), typeof(IEnumMoniker)));
                }
                return NativeComObject.S_OK;
            });
            // NoteChangeTime and GetTimeOfLastChange answer E_NOTIMPL in this stub. Ole32's table
            // stores a change time for a registered object and gives it back.
            var notImpl = new NativeComObject.Method(self => NativeComObject.E_NOTIMPL);

            // Register, Revoke, IsRunning, GetObject, NoteChangeTime, GetTimeOfLastChange, EnumRunning
            var table = new NativeComObject(_entries).Add(new Guid("00000010-0000-0000-c000-000000000046"), register, revoke, isRunning, getObject, notImpl, notImpl, enumRunning);
            var p = Marshal.AllocHGlobal(IntPtr.Size);
            var iid = Marshal.AllocHGlobal(16);
            Marshal.StructureToPtr(new Guid("00000010-0000-0000-c000-000000000046"), iid, false);
            table.Give(iid, p);
            var result = Marshal.ReadIntPtr(p);
            Marshal.FreeHGlobal(iid);
            Marshal.FreeHGlobal(p);
            return result;
        }

        private static string NameOf(IMoniker moniker)
        {
            moniker.GetDisplayName(null, null, out var name);
            return name;
        }

        private static Entry Find(IntPtr pmk)
        {
            if (!(Marshal.GetObjectForIUnknown(pmk) is IMoniker moniker))
                return null;

            var name = NameOf(moniker);
            lock (_entries)
            {
                return _entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    /// <summary>An item moniker (public: Mono hands a managed COM object's interfaces for public classes).</summary>
    [ComVisible(true)]
    public sealed class ItemMoniker : IMoniker
    {
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int MKSYS_ITEMMONIKER = 4;
        private static readonly Guid CLSID_ItemMoniker = new Guid("00000304-0000-0000-c000-000000000046");

        private readonly string _delimiter;
        private readonly string _item;

        public ItemMoniker(string delimiter, string item)
        {
            _delimiter = delimiter ?? string.Empty;
            _item = item ?? string.Empty;
        }

        public void GetClassID(out Guid pClassID) => pClassID = CLSID_ItemMoniker;

        public int IsDirty() => 1; // S_FALSE

        public void GetDisplayName(IBindCtx pbc, IMoniker pmkToLeft, out string ppszDisplayName) => ppszDisplayName = _delimiter + _item;

        public int IsEqual(IMoniker pmkOtherMoniker) => pmkOtherMoniker is ItemMoniker other && string.Equals(_item, other._item, StringComparison.OrdinalIgnoreCase) ? 0 : 1;

        public void Hash(out int pdwHash) => pdwHash = StringComparer.OrdinalIgnoreCase.GetHashCode(_item);

        public int IsSystemMoniker(out int pdwMksys)
        {
            pdwMksys = MKSYS_ITEMMONIKER;
            return 0;
        }

        /// <summary>
        /// These methods, and the others below except Enum, raise E_NOTIMPL here. Ole32's item
        /// moniker implements them, for example by saving and loading itself, binding through the
        /// left moniker's IOleItemContainer, composing, inverting and parsing display names.
        /// </summary>
        public void Load(IStream pStm) => throw new COMException(null, E_NOTIMPL);
        public void Save(IStream pStm, bool fClearDirty) => throw new COMException(null, E_NOTIMPL);
        public void GetSizeMax(out long pcbSize) => throw new COMException(null, E_NOTIMPL);
        public void BindToObject(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riidResult, out object ppvResult) => throw new COMException(null, E_NOTIMPL);
        public void BindToStorage(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riid, out object ppvObj) => throw new COMException(null, E_NOTIMPL);
        public void Reduce(IBindCtx pbc, int dwReduceHowFar, ref IMoniker ppmkToLeft, out IMoniker ppmkReduced) => throw new COMException(null, E_NOTIMPL);
        public void ComposeWith(IMoniker pmkRight, bool fOnlyIfNotGeneric, out IMoniker ppmkComposite) => throw new COMException(null, E_NOTIMPL);
        public void Enum(bool fForward, out IEnumMoniker ppenumMoniker) => ppenumMoniker = null;
        public int IsRunning(IBindCtx pbc, IMoniker pmkToLeft, IMoniker pmkNewlyRunning) => throw new COMException(null, E_NOTIMPL);
        public void GetTimeOfLastChange(IBindCtx pbc, IMoniker pmkToLeft, out FILETIME pFileTime) => throw new COMException(null, E_NOTIMPL);
        public void Inverse(out IMoniker ppmk) => throw new COMException(null, E_NOTIMPL);
        public void CommonPrefixWith(IMoniker pmkOther, out IMoniker ppmkPrefix) => throw new COMException(null, E_NOTIMPL);
        public void RelativePathTo(IMoniker pmkOther, out IMoniker ppmkRelPath) => throw new COMException(null, E_NOTIMPL);
        public void ParseDisplayName(IBindCtx pbc, IMoniker pmkToLeft, string pszDisplayName, out int pchEaten, out IMoniker ppmkOut) => throw new COMException(null, E_NOTIMPL);
    }

    /// <summary>The monikers of the table when EnumRunning was called.</summary>
    [ComVisible(true)]
    public sealed class MonikerEnumerator : IEnumMoniker
    {
        private readonly List<IMoniker> _monikers;
        private int _next;

        public MonikerEnumerator(List<IMoniker> monikers)
        {
            _monikers = monikers;
        }

        public int Next(int celt, IMoniker[] rgelt, IntPtr pceltFetched)
        {
            int fetched = 0;
            for (; fetched < celt && _next < _monikers.Count; fetched++)
            {
                rgelt[fetched] = _monikers[_next++];
            }
            if (pceltFetched != IntPtr.Zero)
            {
                Marshal.WriteInt32(pceltFetched, fetched);
            }
            return fetched == celt ? 0 : 1;
        }

        public int Skip(int celt)
        {
            int skipped = Math.Min(celt, _monikers.Count - _next);
            _next += skipped;
            return skipped == celt ? 0 : 1;
        }

        public void Reset() => _next = 0;

        public void Clone(out IEnumMoniker ppenum) => ppenum = new MonikerEnumerator(_monikers) { _next = _next };
    }
}
