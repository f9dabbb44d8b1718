// Stands in for Explorer's folder windows (a host, not rebuilt): shell32's SHOpenFolderAndSelectItems
// opens a window on a folder, or takes the one already showing it, and selects the items there (the
// last id of each list, as Windows does); CLSID_ShellWindows lists the open windows (Count, Item)
// and finds the desktop's (FindWindowSW with SWC_DESKTOP). Each window is a Windows Forms window (its
// HWND is real) and two native COM objects over an in-memory table: the browser (IServiceProvider,
// IShellBrowser, IWebBrowser2 whose Quit closes it, and the connection point of DWebBrowserEvents2,
// raising NavigateComplete2 and OnQuit) and its view (IShellView, IFolderView, IFolderView2 and
// IServiceProvider) listing the folder's children in name order, folders first. ShellWindows is a
// managed object: Mono late-binds no native IDispatch, but InvokeMember works on the object itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DISPPARAMS = System.Runtime.InteropServices.ComTypes.DISPPARAMS;

namespace StandIns
{
    /// <summary>
    /// Binds shell32's SHOpenFolderAndSelectItems export to
    /// ExplorerWindows.OpenFolderAndSelectItems, and the static constructor registers the
    /// ShellWindows factory. ExplorerWindows keeps the open windows in a list that is used under
    /// its lock; opening a folder reuses a window whose Folder matches, or else shows a new form.
    /// Each ExplorerWindow holds the folder, selection, focused item, view mode and advised sinks,
    /// and its browser, view and connection point objects all reach that one state through StateOf.
    /// So navigation, selection or Quit made through any of them is seen by the others. Fire copies
    /// the sinks under the lock before calling them.
    /// </summary>
    [StandInFor("shell32")]
    internal static class Shell32Windows
    {
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int SHOpenFolderAndSelectItemsFn(IntPtr pidlFolder, int cidl, IntPtr apidl, int dwFlags);

        private static readonly SHOpenFolderAndSelectItemsFn SHOpenFolderAndSelectItems = ExplorerWindows.OpenFolderAndSelectItems;

        static Shell32Windows()
        {
            ExplorerWindows.Register();
        }
    }

    /// <summary>Explorer's windows and the COM objects they hand out.</summary>
    internal static class ExplorerWindows
    {
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int ERROR_PATH_NOT_FOUND = unchecked((int)0x80070003);
        private const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);
        private const int CONNECT_E_CANNOTCONNECT = unchecked((int)0x80040202);
        private const int SBSP_RELATIVE = 0x1000, SBSP_PARENT = 0x2000;
        private const int SVSI_SELECT = 0x1, SVSI_DESELECTOTHERS = 0x4, SVSI_FOCUSED = 0x10;
        private const int SVGIO_BACKGROUND = 0, SVGIO_SELECTION = 1, SVGIO_ALLVIEW = 2, SVGIO_TYPE_MASK = 0xf;
        private const int FVM_DETAILS = 4;
        private const int DISPID_NAVIGATECOMPLETE2 = 252, DISPID_ONQUIT = 253;
        private const int DISPATCH_METHOD = 1;
        private const int SHCONTF_FOLDERS = 0x20, SHCONTF_NONFOLDERS = 0x40;

        private static readonly Guid CLSID_ShellWindows = new Guid("9ba05972-f6a8-11cf-a442-00a0c90a8f39");
        private static readonly Guid IID_IDispatch = new Guid("00020400-0000-0000-c000-000000000046");
        private static readonly Guid IID_IServiceProvider = new Guid("6d5140c1-7436-11ce-8034-00aa006009fa");
        private static readonly Guid IID_IOleWindow = new Guid("00000114-0000-0000-c000-000000000046");
        private static readonly Guid IID_IShellBrowser = new Guid("000214e2-0000-0000-c000-000000000046"); // also SID_SShellBrowser
        private static readonly Guid IID_IShellView = new Guid("000214e3-0000-0000-c000-000000000046"); // also SID_DefView
        private static readonly Guid IID_IFolderView = new Guid("cde725b0-ccc9-4519-917e-325d72fab4ce"); // also SID_SFolderView
        private static readonly Guid IID_IFolderView2 = new Guid("1af3a467-214f-4298-908e-06b03e0b39f9");
        private static readonly Guid IID_IShellItemArray = new Guid("b63ea76d-1f85-456f-a19c-48159efa858b");
        private static readonly Guid IID_IWebBrowserApp = new Guid("0002df05-0000-0000-c000-000000000046");
        private static readonly Guid IID_IWebBrowser2 = new Guid("d30c1661-cdaf-11d0-8a3e-00c04fc9e26e");
        private static readonly Guid IID_IConnectionPointContainer = new Guid("b196b284-bab4-101a-b69c-00aa00341d07");
        private static readonly Guid IID_IConnectionPoint = new Guid("b196b286-bab4-101a-b69c-00aa00341d07");
        private static readonly Guid DIID_DWebBrowserEvents2 = new Guid("34a715a0-6587-11d0-924a-0020afc7ac4d");
        private static readonly Guid SID_STopLevelBrowser = new Guid("4c96be40-915c-11cf-99d3-00aa004ae837");

        // REFIIDs handed to Give and to the sinks' Invoke, allocated once
        private static readonly IntPtr RefShellView = Ref(IID_IShellView), RefConnectionPoint = Ref(IID_IConnectionPoint), RefShellItem = Ref(Shell32Namespace.IID_IShellItem), RefShellItemArray = Ref(IID_IShellItemArray), RefNull = Ref(Guid.Empty);

        internal static readonly List<ExplorerWindow> Windows = new List<ExplorerWindow>(); // in the order they opened
        internal static ExplorerWindow Desktop;

        public static void Register()
        {
            Ole32CoCreateInstance.Register(CLSID_ShellWindows, (riid, ppv) =>
            {
                var unknown = Marshal.GetIUnknownForObject(new ShellWindows());
                var iid = Marshal.PtrToStructure<Guid>(riid);
                int hr = Marshal.QueryInterface(unknown, ref iid, out var pv);
                Marshal.Release(unknown);
                Marshal.WriteIntPtr(ppv, pv);
                return hr;
            });
        }

        private static IntPtr Ref(Guid guid)
        {
            var p = Marshal.AllocHGlobal(16);
            Marshal.StructureToPtr(guid, p, false);
            return p;
        }

        /// <summary>SHOpenFolderAndSelectItems; with no items, pidlFolder is the one item to select, in its parent folder.</summary>
        public static int OpenFolderAndSelectItems(IntPtr pidlFolder, int cidl, IntPtr apidl, int dwFlags)
        {
            // dwFlags is never read, so OFASI_EDIT starts no rename and OFASI_OPENDESKTOP opens no
            // desktop, unlike the shell, which honours both.
            var folder = pidlFolder == IntPtr.Zero ? "/" : Shell32Namespace.PathOf(pidlFolder);
            var items = new List<string>();
            if (cidl == 0 && folder != "/")
            {
                items.Add(Path.GetFileName(folder));
                folder = Shell32Namespace.Parent(folder);
            }
            for (int i = 0; i < cidl; i++)
            {
                var item = Shell32Namespace.PathOf(Marshal.ReadIntPtr(apidl, i * IntPtr.Size));
                items.Add(item == null ? null : Path.GetFileName(item));
            }
            if (folder == null || !Directory.Exists(folder))
                return ERROR_PATH_NOT_FOUND;

            ExplorerWindow window;
            lock (Windows)
            {
                window = Windows.FirstOrDefault(w => w.Folder == folder) ?? Open(folder);
            }
            window.Select(null, SVSI_DESELECTOTHERS);
            foreach (var item in items.Where(n => !string.IsNullOrEmpty(n)))
            {
                window.Select(Path.Combine(folder, item), SVSI_SELECT | (window.Selection.Count == 0 ? SVSI_FOCUSED : 0));
            }
            window.Form.Activate();
            return NativeComObject.S_OK;
        }

        private static ExplorerWindow Open(string folder)
        {
            var window = new ExplorerWindow(folder);
            window.Form.Show();
            Windows.Add(window);
            return window;
        }

        internal sealed class ExplorerWindow
        {
            private readonly Dictionary<int, IntPtr> _sinks = new Dictionary<int, IntPtr>();
            private int _lastCookie;

            public ExplorerWindow(string folder)
            {
                Folder = folder;
                Form = new Form { Text = Shell32Namespace.Name(folder) };
                View = ViewObject(this);
                Browser = BrowserObject(this);
                ConnectionPoint = ConnectionPointObject(this);
                BrowserPointer = Pointer(Browser, IID_IServiceProvider);
            }

            public Form Form { get; }
            public string Folder { get; private set; }
            public List<string> Selection { get; } = new List<string>();
            public string Focused { get; private set; }
            public int ViewMode { get; set; } = FVM_DETAILS;
            public NativeComObject View { get; }
            public NativeComObject Browser { get; }
            public NativeComObject ConnectionPoint { get; }
            public IntPtr BrowserPointer { get; }

            public List<string> Items => Shell32Namespace.Children(Folder, SHCONTF_FOLDERS | SHCONTF_NONFOLDERS);

            public List<string> Of(int type) => type == SVGIO_SELECTION ? Selection.ToList() : type == SVGIO_ALLVIEW ? Items : null;

            /// <summary>Applies SVSIF flags to an item of the folder (null: none).</summary>
            public int Select(string path, int flags)
            {
                if (path != null && !Shell32Namespace.Exists(path))
                    return NativeComObject.E_INVALIDARG;

                if ((flags & SVSI_DESELECTOTHERS) != 0)
                {
                    Selection.Clear();
                    Focused = null;
                }
                if (path == null)
                    return NativeComObject.S_OK;

                Selection.Remove(path);
                if ((flags & SVSI_SELECT) != 0)
                {
                    Selection.Add(path);
                }
                if ((flags & SVSI_FOCUSED) != 0)
                {
                    Focused = path;
                }
                return NativeComObject.S_OK;
            }

            public int Navigate(string folder)
            {
                if (folder == null || !Directory.Exists(folder))
                    return ERROR_PATH_NOT_FOUND;

                Folder = folder;
                Form.Text = Shell32Namespace.Name(folder);
                Select(null, SVSI_DESELECTOTHERS);
                // Only NavigateComplete2 is raised, and its URL goes as a plain string variant.
                // Explorer passes that URL by reference (a VARIANT*) and also raises other events
                // such as DocumentComplete, so a sink written for Explorer may see a different
                // variant type here.
                Fire(DISPID_NAVIGATECOMPLETE2, Marshal.GetObjectForIUnknown(BrowserPointer), folder);
                return NativeComObject.S_OK;
            }

            public void Close()
            {
                Fire(DISPID_ONQUIT);
                lock (Windows)
                {
                    Windows.Remove(this);
                }
                Form.Close();
            }

            // the sink's IUnknown, kept until Unadvise
            public int Advise(IntPtr sink, IntPtr pdwCookie)
            {
                if (sink == IntPtr.Zero)
                    return CONNECT_E_CANNOTCONNECT;

                Marshal.AddRef(sink);
                lock (_sinks)
                {
                    _sinks.Add(++_lastCookie, sink);
                    Marshal.WriteInt32(pdwCookie, _lastCookie);
                }
                return NativeComObject.S_OK;
            }

            public int Unadvise(int cookie)
            {
                IntPtr sink;
                lock (_sinks)
                {
                    if (!_sinks.TryGetValue(cookie, out sink))
                        return CONNECT_E_NOCONNECTION;

                    _sinks.Remove(cookie);
                }
                Marshal.Release(sink);
                return NativeComObject.S_OK;
            }

            // calls IDispatch::Invoke of every sink, the arguments last first as DISPPARAMS holds them
            private void Fire(int dispid, params object[] args)
            {
                IntPtr[] sinks;
                lock (_sinks)
                {
                    sinks = _sinks.Values.ToArray();
                }
                if (sinks.Length == 0)
                    return;

                const int VariantSize = 24;
                var variants = Marshal.AllocHGlobal(VariantSize * Math.Max(1, args.Length));
                var parameters = Marshal.AllocHGlobal(Marshal.SizeOf<DISPPARAMS>());
                try
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        Marshal.GetNativeVariantForObject(args[args.Length - 1 - i], variants + i * VariantSize);
                    }
                    Marshal.StructureToPtr(new DISPPARAMS { rgvarg = variants, cArgs = args.Length }, parameters, false);
                    foreach (var sink in sinks)
                    {
                        Invoke(sink, dispid, parameters);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(parameters);
                    Marshal.FreeHGlobal(variants);
                }
            }
        }

        // IDispatch::Invoke of a sink. Mono answers a managed sink's QueryInterface for IDispatch with
        // its own IDispatch, whose Invoke is not implemented, and not for the event interface (it
        // does not ask ICustomQueryInterface): so a managed sink's own IDispatch.Invoke is called,
        // found by its IID on the object Mono hands back for the pointer
        private static void Invoke(IntPtr sink, int dispid, IntPtr parameters)
        {
            var target = Marshal.GetObjectForIUnknown(sink);
            var dispatch = Marshal.IsComObject(target) ? null : target.GetType().GetInterfaces().FirstOrDefault(i => i.GUID == IID_IDispatch);
            if (dispatch == null)
            {
                var iid = IID_IDispatch;
                if (Marshal.QueryInterface(sink, ref iid, out var pointer) < 0)
                    return;

                NativeCall.Method(pointer, 6, (IntPtr)dispid, RefNull, IntPtr.Zero, (IntPtr)DISPATCH_METHOD, parameters, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                Marshal.Release(pointer);
                return;
            }

            var args = new object[] { dispid, Guid.Empty, 0, System.Runtime.InteropServices.ComTypes.INVOKEKIND.INVOKE_FUNC, Marshal.PtrToStructure<DISPPARAMS>(parameters), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero };
            dispatch.GetMethod("Invoke").Invoke(target, args);
        }

        private static IntPtr Pointer(NativeComObject obj, Guid iid)
        {
            var riid = Ref(iid);
            var p = Marshal.AllocHGlobal(IntPtr.Size);
            obj.Give(riid, p);
            var result = Marshal.ReadIntPtr(p);
            Marshal.FreeHGlobal(p);
            Marshal.FreeHGlobal(riid);
            return result;
        }

        private static ExplorerWindow Window(IntPtr self) => NativeComObject.StateOf<ExplorerWindow>(self);

        private static readonly NativeComObject.Method NotImpl = self => NativeComObject.E_NOTIMPL;

        private static Delegate[] NotImplemented(int count) => Enumerable.Repeat<Delegate>(NotImpl, count).ToArray();

        private static readonly NativeComObject.Method1 GetWindow = (self, phwnd) =>
        {
            Marshal.WriteIntPtr(phwnd, Window(self).Form.Handle);
            return NativeComObject.S_OK;
        };

        // the browser for SID_STopLevelBrowser, SID_SShellBrowser and IWebBrowserApp; the view for SID_DefView and SID_SFolderView
        private static readonly NativeComObject.Method3 QueryService = (self, guidService, riid, ppv) =>
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            var service = Marshal.PtrToStructure<Guid>(guidService);
            var window = Window(self);
            if (service == SID_STopLevelBrowser || service == IID_IShellBrowser || service == IID_IWebBrowserApp)
                return window.Browser.Give(riid, ppv);

            if (service == IID_IShellView || service == IID_IFolderView)
                return window.View.Give(riid, ppv);

            return NativeComObject.E_NOINTERFACE;
        };

        private static NativeComObject BrowserObject(ExplorerWindow window)
        {
            var browseObject = new NativeComObject.Method2((self, pidl, flags) =>
            {
                var w = Window(self);
                var f = NativeComObject.Int(flags);
                return w.Navigate((f & SBSP_PARENT) != 0 ? Shell32Namespace.Parent(w.Folder) : (f & SBSP_RELATIVE) != 0 ? Shell32Namespace.ChildPath(w.Folder, pidl) : Shell32Namespace.PathOf(pidl));
            });
            var queryActiveShellView = new NativeComObject.Method1((self, ppshv) => Window(self).View.Give(RefShellView, ppshv));
            var quit = new NativeComObject.Method(self =>
            {
                Window(self).Close();
                return NativeComObject.S_OK;
            });
            var findConnectionPoint = new NativeComObject.Method2((self, riid, ppcp) =>
            {
                Marshal.WriteIntPtr(ppcp, IntPtr.Zero);
                return Marshal.PtrToStructure<Guid>(riid) == DIID_DWebBrowserEvents2 ? Window(self).ConnectionPoint.Give(RefConnectionPoint, ppcp) : CONNECT_E_NOCONNECTION;
            });

            // IShellBrowser: GetWindow, ContextSensitiveHelp, InsertMenusSB, SetMenuSB, RemoveMenusSB, SetStatusTextSB,
            // EnableModelessSB, TranslateAcceleratorSB, BrowseObject, GetViewStateStream, GetControlWindow, SendControlMsg,
            // QueryActiveShellView; IWebBrowser2: IDispatch's 4, IWebBrowser's 25, Quit
            return new NativeComObject(window)
                .Add(IID_IServiceProvider, QueryService)
                .Add(IID_IOleWindow, GetWindow, NotImpl)
                .Add(IID_IShellBrowser, new Delegate[] { GetWindow }.Concat(NotImplemented(7)).Concat(new Delegate[] { browseObject }).Concat(NotImplemented(3)).Concat(new Delegate[] { queryActiveShellView }).ToArray())
                .Add(IID_IWebBrowser2, NotImplemented(4 + 25).Concat(new Delegate[] { quit }).ToArray())
                .Add(IID_IDispatch, NotImplemented(4))
                .Add(IID_IConnectionPointContainer, NotImpl, findConnectionPoint);
        }

        private static NativeComObject ConnectionPointObject(ExplorerWindow window)
        {
            var getConnectionInterface = new NativeComObject.Method1((self, piid) =>
            {
                Marshal.StructureToPtr(DIID_DWebBrowserEvents2, piid, false);
                return NativeComObject.S_OK;
            });
            var advise = new NativeComObject.Method2((self, sink, pdwCookie) => Window(self).Advise(sink, pdwCookie));
            var unadvise = new NativeComObject.Method1((self, cookie) => Window(self).Unadvise(NativeComObject.Int(cookie)));

            // IConnectionPoint: GetConnectionInterface, GetConnectionPointContainer, Advise, Unadvise, EnumConnections
            return new NativeComObject(window).Add(IID_IConnectionPoint, getConnectionInterface, NotImpl, advise, unadvise, NotImpl);
        }

        private static NativeComObject ViewObject(ExplorerWindow window)
        {
            // DestroyViewWindow here closes the whole window and raises OnQuit, whereas in
            // Explorer it destroys only the view window and leaves the browser frame open.
            var destroyViewWindow = new NativeComObject.Method(self =>
            {
                Window(self).Close();
                return NativeComObject.S_OK;
            });
            var getCurrentInfo = new NativeComObject.Method1((self, pfs) =>
            {
                Marshal.WriteInt32(pfs, 0, Window(self).ViewMode);
                Marshal.WriteInt32(pfs, 4, 0);
                return NativeComObject.S_OK;
            });
            var selectPidl = new NativeComObject.Method2((self, pidl, flags) =>
            {
                var w = Window(self);
                return w.Select(pidl == IntPtr.Zero ? null : Shell32Namespace.ChildPath(w.Folder, pidl), NativeComObject.Int(flags));
            });
            var refresh = new NativeComObject.Method(self => NativeComObject.S_OK);

            var getCurrentViewMode = new NativeComObject.Method1((self, pmode) =>
            {
                Marshal.WriteInt32(pmode, Window(self).ViewMode);
                return NativeComObject.S_OK;
            });
            var setCurrentViewMode = new NativeComObject.Method1((self, mode) =>
            {
                Window(self).ViewMode = NativeComObject.Int(mode);
                return NativeComObject.S_OK;
            });
            var getFolder = new NativeComObject.Method2((self, riid, ppv) => Shell32Namespace.Folder(Window(self).Folder).Give(riid, ppv));
            var item = new NativeComObject.Method2((self, index, ppidl) =>
            {
                var w = Window(self);
                var items = w.Items;
                int i = NativeComObject.Int(index);
                Marshal.WriteIntPtr(ppidl, IntPtr.Zero);
                if (i < 0 || i >= items.Count)
                    return NativeComObject.E_INVALIDARG;

                Marshal.WriteIntPtr(ppidl, Shell32Namespace.ToChildPidl(w.Folder, items[i]));
                return NativeComObject.S_OK;
            });
            var itemCount = new NativeComObject.Method2((self, flags, pcItems) =>
            {
                var paths = Window(self).Of(NativeComObject.Int(flags) & SVGIO_TYPE_MASK);
                if (paths == null)
                    return NativeComObject.E_INVALIDARG;

                Marshal.WriteInt32(pcItems, paths.Count);
                return NativeComObject.S_OK;
            });
            var items3 = new NativeComObject.Method3((self, flags, riid, ppv) =>
            {
                Marshal.WriteIntPtr(ppv, IntPtr.Zero);
                var type = NativeComObject.Int(flags) & SVGIO_TYPE_MASK;
                if (type == SVGIO_BACKGROUND || Marshal.PtrToStructure<Guid>(riid) != IID_IShellItemArray)
                    return NativeComObject.E_NOINTERFACE;

                var paths = Window(self).Of(type);
                return paths == null ? NativeComObject.E_INVALIDARG : ItemArray(paths).Give(riid, ppv);
            });
            var getFocusedItem = new NativeComObject.Method1((self, piItem) =>
            {
                var w = Window(self);
                int index = w.Focused == null ? -1 : w.Items.IndexOf(w.Focused);
                Marshal.WriteInt32(piItem, index);
                return index < 0 ? E_FAIL : NativeComObject.S_OK;
            });
            var selectIndex = new NativeComObject.Method2((self, index, flags) =>
            {
                var w = Window(self);
                var items = w.Items;
                int i = NativeComObject.Int(index);
                if (i >= items.Count || (i < 0 && (NativeComObject.Int(flags) & SVSI_DESELECTOTHERS) == 0))
                    return NativeComObject.E_INVALIDARG;

                return w.Select(i < 0 ? null : items[i], NativeComObject.Int(flags));
            });
            // The points in apt are ignored and only the selection flags are applied, with
            // SVSI_DESELECTOTHERS kept for the first item alone. The shell also moves the items to
            // those points when SVSI_POSITIONITEM is set.
            var selectAndPositionItems = new Shell32Namespace.Method4((self, cidl, apidl, apt, flags) =>
            {
                var w = Window(self);
                int hr = NativeComObject.S_OK;
                for (int i = 0; i < NativeComObject.Int(cidl) && hr >= 0; i++)
                {
                    hr = w.Select(Shell32Namespace.ChildPath(w.Folder, Marshal.ReadIntPtr(apidl, i * IntPtr.Size)), NativeComObject.Int(flags) & (i == 0 ? ~0 : ~SVSI_DESELECTOTHERS));
                }
                return hr;
            });

            var getItem = new NativeComObject.Method3((self, index, riid, ppv) =>
            {
                var items = Window(self).Items;
                int i = NativeComObject.Int(index);
                Marshal.WriteIntPtr(ppv, IntPtr.Zero);
                return i < 0 || i >= items.Count ? NativeComObject.E_INVALIDARG : Shell32Namespace.Item(items[i]).Give(riid, ppv);
            });
            // with nothing selected and fNoneImpliesFolder, the folder itself
            var getSelection = new NativeComObject.Method2((self, noneImpliesFolder, ppsia) =>
            {
                var w = Window(self);
                var selection = w.Selection.Count == 0 && NativeComObject.Int(noneImpliesFolder) != 0 ? new List<string> { w.Folder } : w.Selection.ToList();
                Marshal.WriteIntPtr(ppsia, IntPtr.Zero);
                return selection.Count == 0 ? E_FAIL : ItemArray(selection).Give(RefShellItemArray, ppsia);
            });
            var getSelectionState = new NativeComObject.Method2((self, pidl, pdwFlags) =>
            {
                var w = Window(self);
                var path = Shell32Namespace.ChildPath(w.Folder, pidl);
                Marshal.WriteInt32(pdwFlags, (w.Selection.Contains(path) ? SVSI_SELECT : 0) | (w.Focused == path ? SVSI_FOCUSED : 0));
                return NativeComObject.S_OK;
            });

            var folderView = new Delegate[] { getCurrentViewMode, setCurrentViewMode, getFolder, item, itemCount, items3, NotImpl, getFocusedItem, NotImpl, NotImpl, NotImpl, NotImpl, selectIndex, selectAndPositionItems };
            // IFolderView2 after IFolderView: SetGroupBy ... GetSortColumns (12), GetItem, GetVisibleItem, GetSelectedItem, GetSelection, GetSelectionState, then 8 more
            var folderView2 = folderView.Concat(NotImplemented(12)).Concat(new Delegate[] { getItem, NotImpl, NotImpl, getSelection, getSelectionState }).Concat(NotImplemented(8)).ToArray();

            // IShellView: GetWindow, ContextSensitiveHelp, TranslateAccelerator, EnableModeless, UIActivate, Refresh,
            // CreateViewWindow, DestroyViewWindow, GetCurrentInfo, AddPropertySheetPages, SaveViewState, SelectItem, GetItemObject
            return new NativeComObject(window)
                .Add(IID_IShellView, GetWindow, NotImpl, NotImpl, NotImpl, NotImpl, refresh, NotImpl, destroyViewWindow, getCurrentInfo, NotImpl, NotImpl, selectPidl, NotImpl)
                .Add(IID_IOleWindow, GetWindow, NotImpl)
                .Add(IID_IFolderView, folderView)
                .Add(IID_IFolderView2, folderView2)
                .Add(IID_IServiceProvider, QueryService);
        }

        /// <summary>A shell item array (IShellItemArray) of paths.</summary>
        internal static NativeComObject ItemArray(List<string> paths) => ItemArray(paths.Select(Shell32Namespace.Item).ToList());

        /// <summary>A shell item array (IShellItemArray: GetCount, GetItemAt) of shell items.</summary>
        internal static NativeComObject ItemArray(List<NativeComObject> items)
        {
            var getCount = new NativeComObject.Method1((self, pdwNumItems) =>
            {
                Marshal.WriteInt32(pdwNumItems, NativeComObject.StateOf<List<NativeComObject>>(self).Count);
                return NativeComObject.S_OK;
            });
            var getItemAt = new NativeComObject.Method2((self, index, ppsi) =>
            {
                var list = NativeComObject.StateOf<List<NativeComObject>>(self);
                int i = NativeComObject.Int(index);
                Marshal.WriteIntPtr(ppsi, IntPtr.Zero);
                return i < 0 || i >= list.Count ? NativeComObject.E_INVALIDARG : list[i].Give(RefShellItem, ppsi);
            });

            // BindToHandler, GetPropertyStore, GetPropertyDescriptionList, GetAttributes, GetCount, GetItemAt, EnumItems
            return new NativeComObject(items).Add(IID_IShellItemArray, NotImpl, NotImpl, NotImpl, NotImpl, getCount, getItemAt, NotImpl);
        }
    }

    /// <summary>CLSID_ShellWindows: the open folder windows (public: Mono gives the IDispatch of public classes only).</summary>
    [ComVisible(true)]
    public sealed class ShellWindows
    {
        private const int SWC_DESKTOP = 8;

        public int Count
        {
            get
            {
                lock (ExplorerWindows.Windows)
                {
                    return ExplorerWindows.Windows.Count;
                }
            }
        }

        /// <summary>The browser of the window at the index, null if there is none.</summary>
        public object Item(object index)
        {
            ExplorerWindows.ExplorerWindow window;
            lock (ExplorerWindows.Windows)
            {
                window = index is int i && i >= 0 && i < ExplorerWindows.Windows.Count ? ExplorerWindows.Windows[i] : null;
            }
            return window == null ? null : Marshal.GetObjectForIUnknown(window.BrowserPointer);
        }

        /// <summary>The window of a class (only the desktop's, SWC_DESKTOP, is kept here): its browser, its HWND in <paramref name="phwnd"/>.</summary>
        public object FindWindowSW(object pvarLoc, object pvarLocRoot, int swClass, ref int phwnd, int swfwOptions)
        {
            // Only SWC_DESKTOP is answered, and pvarLoc, pvarLocRoot and swfwOptions are never
            // read. So a folder window cannot be found by its location, as Explorer's FindWindowSW
            // allows for other window classes.
            if (swClass != SWC_DESKTOP)
                return null;

            lock (ExplorerWindows.Windows)
            {
                // The desktop's window is created on the first request and never shown, unlike
                // Explorer's desktop, which is always present. It is not added to Windows, so
                // Count and Item never include it; its form serves only to give a real HWND.
                ExplorerWindows.Desktop = ExplorerWindows.Desktop ?? new ExplorerWindows.ExplorerWindow("/");
            }
            phwnd = unchecked((int)ExplorerWindows.Desktop.Form.Handle.ToInt64());
            return Marshal.GetObjectForIUnknown(ExplorerWindows.Desktop.BrowserPointer);
        }
    }
}
