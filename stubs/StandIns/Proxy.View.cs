// Stands in for the folder view of the product's native proxy in Explorer: when Explorer shows one of the
// proxy's folders, its view (the shell's view over the proxy's folder) is published in the running object
// table under "ValviVan:{folder id}:{client process id}:{context cookie}", its IServiceProvider handing out
// the view (SID_DefView, SID_SFolderView: IShellView, IFolderView). Here the view lives in the server's
// process and speaks for the connected Explorer stand-in: it lists the folder's children through the
// callback table each time it is asked (IFolderView::Items: all or the selection; the background gives no
// items), selects them (SelectItem), places them as a details view does (GetItemPosition: one row an item, in
// their order), and gives them as shell items (IShellItem, IShellItem2) whose
// attributes and property values (GetPropertyStore: GetValue) are asked of the callback table as Explorer
// asks the proxy. Revoked when the client shows another folder or goes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace StandIns
{
    internal sealed class ProxyView : IDisposable
    {
        private const int SVSI_SELECT = 0x1, SVSI_DESELECTOTHERS = 0x4, SVGIO_SELECTION = 1, SVGIO_ALLVIEW = 2, SVGIO_TYPE_MASK = 0xf, RowHeight = 22;
        private static readonly Guid IID_IServiceProvider = new Guid("6d5140c1-7436-11ce-8034-00aa006009fa");
        private static readonly Guid IID_IShellView = new Guid("000214e3-0000-0000-c000-000000000046"); // also SID_DefView
        private static readonly Guid IID_IFolderView = new Guid("cde725b0-ccc9-4519-917e-325d72fab4ce"); // also SID_SFolderView
        private static readonly Guid IID_IShellItemArray = new Guid("b63ea76d-1f85-456f-a19c-48159efa858b");
        private static readonly IntPtr RefServiceProvider = IID_IServiceProvider.Ptr();
        private static long _lastCookie = 0x70000000; // the view's enumerations, apart from the client's cookies

        private readonly Func<string[], string> _call;
        private readonly NativeComObject _view;
        private readonly int _registration;

        /// <summary>Initializes the folder for the view, as the proxy does, and publishes the view under <paramref name="name"/>.</summary>
        public ProxyView(string folder, string name, Func<string[], string> call)
        {
            Folder = folder;
            _call = call;
            call(new[] { "Command", "0", "6", folder, "0" }); // FolderInit
            _view = ViewObject(this);
            var moniker = Marshal.GetComInterfaceForObject(new ItemMoniker("!", name), typeof(IMoniker));
            var view = Marshal.AllocHGlobal(IntPtr.Size);
            var registration = Marshal.AllocHGlobal(4);
            _view.Give(RefServiceProvider, view);
            NativeCall.Method(RunningObjects.Table, 3, IntPtr.Zero, Marshal.ReadIntPtr(view), moniker, registration); // Register
            _registration = Marshal.ReadInt32(registration);
            Marshal.Release(Marshal.ReadIntPtr(view));
            Marshal.Release(moniker);
            Marshal.FreeHGlobal(view);
            Marshal.FreeHGlobal(registration);
        }

        public string Folder { get; }
        public List<string> Selection { get; } = new List<string>();

        /// <summary>The folder's children (absolute pidls), enumerated through the callback table.</summary>
        public List<string> Items()
        {
            var cookie = Interlocked.Increment(ref _lastCookie).ToString();
            var items = new List<string>();
            var reply = _call(new[] { "FolderEnumInit", cookie, Folder, "0", "224" }).Split(' '); // SHCONTF_FOLDERS | NONFOLDERS | INCLUDEHIDDEN
            while (Codec.Int(reply[0]) == Proxy.S_OK)
            {
                reply = _call(new[] { "FolderEnumNext", cookie, "64" }).Split(' ');
                items.AddRange(Codec.Int(reply[0]) < 0 ? new string[0] : reply.Skip(2).Select(Child));
            }
            _call(new[] { "Command", cookie, "3", Codec.Null, "0" }); // Dispose
            return items;
        }

        /// <summary>A child's id list: the folder's (without its terminator) and the child's id.</summary>
        private string Child(string child) => Folder.Substring(0, Folder.Length - 4) + child;

        public void Dispose() => NativeCall.Method(RunningObjects.Table, 4, (IntPtr)_registration); // Revoke

        private static ProxyView Of(IntPtr self) => NativeComObject.StateOf<ProxyView>(self);

        private static NativeComObject ViewObject(ProxyView view)
        {
            var notImpl = new NativeComObject.Method(self => NativeComObject.E_NOTIMPL);
            var queryService = new NativeComObject.Method3((self, guidService, riid, ppv) =>
            {
                var service = Marshal.PtrToStructure<Guid>(guidService);
                Marshal.WriteIntPtr(ppv, IntPtr.Zero);
                return service == IID_IShellView || service == IID_IFolderView ? Of(self)._view.Give(riid, ppv) : NativeComObject.E_NOINTERFACE;
            });
            var items = new NativeComObject.Method3((self, flags, riid, ppv) =>
            {
                var v = Of(self);
                var type = NativeComObject.Int(flags) & SVGIO_TYPE_MASK;
                Marshal.WriteIntPtr(ppv, IntPtr.Zero);
                if ((type != SVGIO_ALLVIEW && type != SVGIO_SELECTION) || Marshal.PtrToStructure<Guid>(riid) != IID_IShellItemArray)
                    return NativeComObject.E_NOINTERFACE;

                var pidls = type == SVGIO_ALLVIEW ? v.Items() : v.Selection.ToList();
                return ExplorerWindows.ItemArray(pidls.Select(p => v.Item(p)).ToList()).Give(riid, ppv);
            });
            var selectItem = new NativeComObject.Method2((self, index, flags) =>
            {
                var v = Of(self);
                int i = NativeComObject.Int(index), f = NativeComObject.Int(flags);
                var children = i < 0 ? null : v.Items();
                if (children != null && i >= children.Count)
                    return NativeComObject.E_INVALIDARG;

                if ((f & SVSI_DESELECTOTHERS) != 0)
                    v.Selection.Clear();
                if (children != null && (f & SVSI_SELECT) != 0 && !v.Selection.Contains(children[i]))
                    v.Selection.Add(children[i]);
                return NativeComObject.S_OK;
            });
            var getItemPosition = new NativeComObject.Method2((self, pidl, ppt) =>
            {
                var v = Of(self);
                var index = v.Items().IndexOf(v.Child(Codec.Pidl(pidl)));
                Marshal.WriteInt32(ppt, 0);
                Marshal.WriteInt32(ppt, 4, index * RowHeight);
                return index < 0 ? NativeComObject.E_INVALIDARG : NativeComObject.S_OK;
            });

            // IFolderView: GetCurrentViewMode, SetCurrentViewMode, GetFolder, Item, ItemCount, Items, GetSelectionMarkedItem,
            // GetFocusedItem, GetItemPosition, GetSpacing, GetDefaultSpacing, GetAutoArrange, SelectItem, SelectAndPositionItems
            return new NativeComObject(view)
                .Add(IID_IServiceProvider, queryService)
                .Add(IID_IShellView, Enumerable.Repeat<Delegate>(notImpl, 13).ToArray())
                .Add(IID_IFolderView, Enumerable.Repeat<Delegate>(notImpl, 5).Concat(new Delegate[] { items }).Concat(Enumerable.Repeat<Delegate>(notImpl, 2)).Concat(new Delegate[] { getItemPosition, notImpl, notImpl, notImpl, selectItem, notImpl }).ToArray());
        }

        /// <summary>A child as a shell item: its attributes and property values asked of the callback table.</summary>
        private NativeComObject Item(string pidl)
        {
            var notImpl = new NativeComObject.Method(self => NativeComObject.E_NOTIMPL);
            var getAttributes = new NativeComObject.Method2((self, mask, psfgao) =>
            {
                var reply = _call(new[] { "ItemGetAttributes", pidl, NativeComObject.Int(mask).ToString() }).Split(' ');
                var attributes = Codec.Int(reply[0]) < 0 ? 0 : (int)Codec.Int(reply[1]);
                Marshal.WriteInt32(psfgao, attributes);
                return attributes == NativeComObject.Int(mask) ? NativeComObject.S_OK : Shell32Namespace.S_FALSE;
            });
            var getValue = new NativeComObject.Method2((self, pkey, pv) =>
            {
                var key = Marshal.PtrToStructure<Guid>(pkey).ToString("B") + " " + Marshal.ReadInt32(pkey, 16);
                var reply = _call(("ItemGetPropertyValue 0 " + pidl + " " + key).Split(' ')).Split(' ');
                Marshal.WriteInt64(pv, 0); // VT_EMPTY
                int hr = (int)Codec.Int(reply[0]);
                if (hr >= 0)
                    PropVariants.Write(pv, Codec.Unvalue(reply[1]), reply[1].Substring(0, reply[1].IndexOf(':')));
                return hr;
            });
            var store = new NativeComObject(pidl).Add(Shell32Namespace.IID_IPropertyStore, notImpl, notImpl, getValue, notImpl, notImpl);
            var getPropertyStore = new NativeComObject.Method3((self, flags, riid, ppv) => store.Give(riid, ppv));
            // IShellItem: BindToHandler, GetParent, GetDisplayName, GetAttributes, Compare; IShellItem2: GetPropertyStore ...
            return new NativeComObject(pidl)
                .Add(Shell32Namespace.IID_IShellItem, notImpl, notImpl, notImpl, getAttributes, notImpl)
                .Add(Shell32Namespace.IID_IShellItem2, notImpl, notImpl, notImpl, getAttributes, notImpl, getPropertyStore);
        }
    }
}
