/*
 * Wraps a shell view COM object (IShellView, plus IShellView2 when offered) and exposes its
 * folder, window, owning process, columns, selection and view state as managed members. Views come
 * from FromNativeObject, from the shell window collection in DesktopView and Windows, or from
 * running-object-table entries in DialogWindows. The constructor resolves the hosting browser and
 * namespace tree control once. The static Open and OpenAndSelect overloads all end in one private
 * overload that calls SHOpenFolderAndSelectItems. Most instance methods return the HRESULT after
 * passing it through ThrowOnError with the caller's throwOnError flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using ShellN;
using ValviVan.Core.ComTypes;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsPropertySystem;
using HResults = ShellN.HRESULT;

namespace ValviVan.Core.WindowsShell
{
    public class View
    {
        // CLSID_ShellWindows: {9BA05972-F6A8-11CF-A442-00A0C90A8F39}
        internal static readonly Guid CLSID_ShellWindows = new Guid(0x9BA05972, 0xF6A8, 0x11CF, 0xA4, 0x42, 0x00, 0xA0, 0xC9, 0x0A, 0x8F, 0x39);

        /// <summary>
        /// The wrapped view; every instance member reaches the shell through it, and it is assigned
        /// after Browser and NamespaceTreeControl are resolved.
        /// </summary>
        internal IShellView _view;
        /// <summary>
        /// Only SelectItem reads this, and only when a new position is supplied.
        /// </summary>
        internal IShellView2 _view2; //may be null
        /// <summary>
        /// Zero means no id was assigned, so ProcessId falls back to the process that owns the view
        /// window; DialogWindows assigns it from the table entry.
        /// </summary>
        private int _processId;
        /// <summary>
        /// Not readonly because the ProcessId setter replaces it, so the next Process read loads
        /// the process for the new id.
        /// </summary>
        private Lazy<Process> _process;
        /// <summary>
        /// Built on the first read of Columns, with CM_ENUM_ALL and without throwing, and never
        /// rebuilt, so later column changes do not appear in that list.
        /// </summary>
        private readonly Lazy<List<ShellColumn>> _columns;

        /// <summary>
        /// Checks in order: an existing View is returned unchanged, a bare IShellView is wrapped
        /// with its browser looked up from the view, then Browser and FolderView wrappers yield
        /// their View; anything else gives null.
        /// </summary>
        public static View FromNativeObject(object obj)
        {
            if (obj is View v)
            {
                return v;
            }
            if (obj is IShellView isv)
            {
                return new View(isv);
            }
            Browser b = ValviVan.Core.WindowsShell.Browser.FromNativeObject(obj);
            if (b != null)
            {
                return b.View;
            }
            FolderView fv = ValviVan.Core.WindowsShell.FolderView.FromNativeObject(obj);
            if (fv != null)
            {
                return fv.View;
            }
            return null;
        }

        /// <summary>
        /// A null id list throws; otherwise it becomes a one-element sequence so the same
        /// OpenAndSelect logic applies.
        /// </summary>
        public static int Open(IWithIdList idList, OFASI options = OFASI.OFASI_NONE, bool throwOnError = true)
        {
            if (idList == null)
            {
                throw new ArgumentNullException(nameof(idList));
            }
            return OpenAndSelect(new[] { idList }, options, throwOnError);
        }

        /// <summary>
        /// A zero pointer is rejected; the IntPtr sequence overload converts it with
        /// ShellItemIdList.FromPointer.
        /// </summary>
        public static int Open(IntPtr pidl, OFASI options = OFASI.OFASI_NONE, bool throwOnError = true)
        {
            if (pidl == IntPtr.Zero)
            {
                throw new ArgumentException(null, nameof(pidl));
            }
            return OpenAndSelect(new[] { pidl }, options, throwOnError);
        }

        public static int OpenAndSelect(IEnumerable<IntPtr> children, OFASI options = OFASI.OFASI_NONE, bool throwOnError = true)
        {
            if (children == null)
            {
                throw new ArgumentNullException(nameof(children));
            }
            // Each pointer is converted with ShellItemIdList.FromPointer so the IWithIdList
            // overload can compute parents and pointers.
            return OpenAndSelect(children.Select(p => ShellItemIdList.FromPointer(p)), options, throwOnError);
        }

        public static int OpenAndSelect(IEnumerable<IWithIdList> children, OFASI options = OFASI.OFASI_NONE, bool throwOnError = true)
        {
            if (children == null)
            {
                throw new ArgumentNullException(nameof(children));
            }
            var array = children.ToArray();
            // With OFASI_OPENFOLDER and exactly one item, that item's own pointer is passed as
            // both the folder and its only child, so no common parent is computed.
            if (options.HasFlag(OFASI.OFASI_OPENFOLDER) && array.Length == 1)
            {
                return array[0].WithPointer(p => OpenAndSelect(p, new[] { p }, options, throwOnError));
            }
            // In every other case the items share one parent folder; when GetCommonParent returns
            // null the whole input is rejected.
            ShellItemIdList parent = array.GetCommonParent();
            if (parent == null)
            {
                throw new ArgumentException(null, nameof(children));
            }
            // The native call runs inside the nested callbacks, which supply the parent pointer
            // and the child pointers.
            return parent.WithPointer(p => children.WithPointers(ps => OpenAndSelect(p, ps, options, throwOnError)));
        }

        private static int OpenAndSelect(IntPtr pidl, IEnumerable<IntPtr> children, OFASI options, bool throwOnError)
        {
            // The bit named OFASI_DONTSETFOCUS is cleared here, so it never reaches the API
            // whatever the caller passes.
            const OFASI OFASI_DONTSETFOCUS = (OFASI)0x40000000;
            options &= ~OFASI_DONTSETFOCUS;
            // A null or empty child list becomes a count of 0 and a null array; for example an
            // empty array yields SHOpenFolderAndSelectItems(pidl, 0, null, options).
            var array = children?.ToArray();
            if (array == null || array.Length == 0)
            {
                return ShellN.Extensions.SHOpenFolderAndSelectItems(pidl, 0, null, options).ThrowOnError(throwOnError);
            }
            return ShellN.Extensions.SHOpenFolderAndSelectItems(pidl, array.Length, array, options).ThrowOnError(throwOnError);
        }

        /// <summary>
        /// When no browser is passed it is looked up from the view; Browser is set only if one is
        /// found. A browser that is also a service provider is asked for the namespace tree
        /// control, using the interface GUID as both service and interface id; NamespaceTreeControl
        /// stays null when none is returned.
        /// </summary>
        internal View(IShellView view, IShellBrowser browser = null)
        {
            // Deferred, so no process lookup happens until Process is read.
            _process = new Lazy<Process>(() => ShellContext.LoadProcess(ProcessId));

            browser = browser ?? ValviVan.Core.WindowsShell.Browser.FromView(view);
            if (browser != null)
            {
                Browser = new Browser(browser);
            }
            if (browser is ShellN.IServiceProvider sp)
            {
                Guid SID_NamespaceTreeControl = typeof(INameSpaceTreeControl).GUID;
                object treeObject;
                sp.QueryService(SID_NamespaceTreeControl, SID_NamespaceTreeControl, out treeObject);
                if (treeObject is INameSpaceTreeControl nameSpaceTree)
                {
                    NamespaceTreeControl = new NamespaceTreeControl(nameSpaceTree);
                }
            }

            _view = view;
            _view2 = view as IShellView2;

            // Deferred so constructing a View does not enumerate columns.
            _columns = new Lazy<List<ShellColumn>>(() => this.GetColumns(CM_ENUM_FLAGS.CM_ENUM_ALL, false));
        }

        [Browsable(false)]
        public object NativeObject => _view;

        [Browsable(false)]
        public NamespaceTreeControl NamespaceTreeControl { get; }

        [ShellBrowsable(nameof(ShellBrowsableType.ObjectEditor))]
        public Browser Browser { get; }

        /// <summary>
        /// The getter prefers an assigned id and otherwise asks for the owner of Hwnd on every
        /// read. The internal setter ignores an unchanged value; a new value resets the lazy
        /// process, though a Process object read earlier is not touched.
        /// </summary>
        public int ProcessId
        {
            get
            {
                if (_processId != 0)
                {
                    return _processId;
                }
                return Hwnd.GetWindowProcessId();
            }
            internal set
            {
                if (_processId == value)
                {
                    return;
                }
                _processId = value;
                _process = new Lazy<Process>(() => ShellContext.LoadProcess(ProcessId));
            }
        }

        /// <summary>
        /// The first read runs ShellContext.LoadProcess and the result is kept until ProcessId is
        /// changed.
        /// </summary>
        public Process Process => _process.Value;

        /// <summary>
        /// Walks IFolderView, then GetFolder for IShellFolder, then IPersistFolder2.GetCurFolder,
        /// then Item.FromIDList; any missing interface, failed call, zero id list or item that is
        /// not a Folder gives null.
        /// </summary>
        [ShellBrowsable(nameof(ShellBrowsableType.ObjectEditor))]
        public Folder Folder
        {
            get
            {
                if (!(_view is IFolderView fv))
                {
                    return null;
                }
                fv.GetFolder(typeof(IShellFolder).GUID, out object s);
                if (!(s is IShellFolder sf))
                {
                    return null;
                }
                if (!(sf is IPersistFolder2 pf))
                {
                    return null;
                }
                // GetCurFolder allocates the id list with the COM allocator, so it is freed in the
                // finally block below; the Item keeps no reference to it.
                if (pf.GetCurFolder(out IntPtr idl).IsError || idl == IntPtr.Zero)
                {
                    return null;
                }
                try
                {
                    return Item.FromIDList(idl) as Folder;
                }
                finally
                {
                    Marshal.FreeCoTaskMem(idl);
                }
            }
        }

        /// <summary>
        /// Returns a new wrapper on each read, or null when the view lacks IFolderView or gives no
        /// IShellFolder.
        /// </summary>
        [ShellBrowsable(nameof(ShellBrowsableType.ObjectEditor))]
        public CoreShellFolder CoreShellFolder
        {
            get
            {
                if (!(_view is IFolderView fv))
                {
                    return null;
                }
                fv.GetFolder(typeof(IShellFolder).GUID, out object s);
                if (!(s is IShellFolder sf))
                {
                    return null;
                }
                return new CoreShellFolder(sf);
            }
        }

        /// <summary>
        /// Each read creates a new FolderView over the same view, or null without IFolderView.
        /// </summary>
        [ShellBrowsable(nameof(ShellBrowsableType.ObjectEditor))]
        public FolderView FolderView
        {
            get
            {
                if (!(_view is IFolderView fv))
                {
                    return null;
                }
                return new FolderView(_view, fv);
            }
        }

        /// <summary>
        /// Calls GetCurrentInfo on each read, so the mode follows the live view.
        /// </summary>
        public FOLDERVIEWMODE FolderViewMode
        {
            get
            {
                _view.GetCurrentInfo(out FOLDERSETTINGS settings);
                return settings.ViewMode;
            }
        }

        /// <summary>
        /// Like FolderViewMode, reads the current settings afresh on each call.
        /// </summary>
        public FOLDERFLAGS FolderFlags
        {
            get
            {
                _view.GetCurrentInfo(out FOLDERSETTINGS settings);
                return settings.fFlags;
            }
        }

        /// <summary>
        /// Null when the view lacks IFolderType or GetFolderType reports an error.
        /// </summary>
        public Guid? FolderType
        {
            get
            {
                if (!(_view is IFolderType ft))
                {
                    return null;
                }
                if (ft.GetFolderType(out Guid result).IsError)
                {
                    return null;
                }
                return result;
            }
        }

        /// <summary>
        /// Null when the view does not implement IVisualProperties; otherwise a new wrapper each
        /// read.
        /// </summary>
        [Browsable(false)]
        public VisualProperties VisualProperties
        {
            get
            {
                if (!(_view is IVisualProperties svp))
                {
                    return null;
                }
                return new VisualProperties(svp);
            }
        }

        /// <summary>
        /// GetWindow writes the handle into a pointer-sized COM buffer, which is read back with
        /// ReadIntPtr and freed when the using block ends.
        /// </summary>
        public IntPtr Hwnd
        {
            get
            {
                using (var memory = new ShellN.ComMemory(IntPtr.Size))
                {
                    _view.GetWindow(memory.Pointer);
                    return Marshal.ReadIntPtr(memory.Pointer);
                }
            }
        }

        /// <summary>
        /// The cached list of all columns; VisibleColumns below queries the view again on every
        /// read.
        /// </summary>
        public IReadOnlyList<ShellColumn> Columns => _columns.Value;

        public IReadOnlyList<ShellColumn> VisibleColumns => GetColumns(CM_ENUM_FLAGS.CM_ENUM_VISIBLE, false);

        /// <summary>
        /// Returns the first window from EnumerateParentWindows whose class is CabinetWClass, the
        /// Explorer frame class, or IntPtr.Zero when none matches.
        /// </summary>
        public static IntPtr GetOwnerViewHandle(IntPtr windowHandle)
        {
            return windowHandle.EnumerateParentWindows().FirstOrDefault(w => w.GetWindowClass() == "CabinetWClass");
        }

        /// <summary>
        /// Asks the ShellWindows collection for the desktop window with SWC_DESKTOP and
        /// SWFO_NEEDDISPATCH, then gets the top-level browser service and its active view. A thrown
        /// exception, a missing service provider, browser or view each give null.
        /// </summary>
        public static View DesktopView
        {
            get
            {
                dynamic shellWindows = DynamicComObject.Create(CLSID_ShellWindows);
                int success = 0; //see https://msdn.microsoft.com/en-us/library/windows/desktop/dn322019.aspx

                object fails = 0; //see https://msdn.microsoft.com/en-us/library/windows/desktop/dn322021.aspx
                object pvarLoc = new object();

                DynamicComObject dynWindow;
                try
                {
                    // Any exception from the late-bound FindWindowSW call is swallowed and
                    // reported as null.
                    dynWindow = (DynamicComObject)shellWindows.FindWindowSW(fails, pvarLoc, (int)SWC.SWC_DESKTOP, ref success, (int)SWFO.SWFO_NEEDDISPATCH);
                }
                catch
                {
                    return null;
                }

                // https://msdn.microsoft.com/en-us/library/windows/desktop/bb774047.aspx
                // Useful extra services: SID_SID_STopLevelBrowser SID_SDefViewFocus
                if (!(dynWindow.NativeObject is ShellN.IServiceProvider sp))
                {
                    return null;
                }
                Guid SID_STopLevelBrowser = ShellN.Extensions.SID_STopLevelBrowser; //{4C96BE40-915C-11CF-99D3-00AA004AE837}
                sp.QueryService(SID_STopLevelBrowser, typeof(IShellBrowser).GUID, out object b);
                var ctrl = (IShellBrowser)b; //must work
                if (ctrl == null)
                {
                    return null;
                }
                ctrl.QueryActiveShellView(out IShellView s);
                if (s == null)
                {
                    return null;
                }
                return new View(s, ctrl);
            }
        }

        /// <summary>
        /// A lazy iterator: each published object that exposes IShellView is wrapped, and its
        /// ProcessId is set from the table entry rather than derived from the window.
        /// </summary>
        public static IEnumerable<View> DialogWindows
        {
            get
            {
                foreach (var info in RunningObjectTable.EnumerateValviVanPublicObjects())
                {
                    var iv = info.GetObject<IShellView>();
                    if (iv != null)
                    {
                        var v = FromNativeObject(iv);
                        if (v != null)
                        {
                            v.ProcessId = info.ProcessId;
                            yield return v;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A lazy iterator over the ShellWindows collection. Count is read once, so windows opened
        /// or closed during enumeration are not tracked. Null items, objects without a top-level
        /// browser and browsers without an active view are skipped.
        /// </summary>
        public static IEnumerable<View> Windows
        {
            get
            {
                dynamic windows = DynamicComObject.Create(CLSID_ShellWindows);
                int count = windows.Count;
                for (int i = 0; i < count; ++i)
                {
                    DynamicComObject dynWindow = (DynamicComObject)windows.Item(i);
                    if (dynWindow != null)
                    {
                        // https://msdn.microsoft.com/en-us/library/windows/desktop/bb774047.aspx
                        // Useful extra services: SID_SID_STopLevelBrowser SID_SDefViewFocus
                        var sp = (ShellN.IServiceProvider)dynWindow.NativeObject;
                        if (sp != null)
                        {
                            Guid SID_STopLevelBrowser = ShellN.Extensions.SID_STopLevelBrowser;
                            sp.QueryService(SID_STopLevelBrowser, typeof(IShellBrowser).GUID, out object o);
                            if (o is IShellBrowser ctrl)
                            {
                                ctrl.QueryActiveShellView(out IShellView s);
                                if (s != null)
                                {
                                    var v = new View(s, ctrl);
                                    yield return v;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Without IColumnManager it throws or returns an empty list, depending on throwOnError.
        /// Otherwise it reads the count, fills that many property keys, and fetches each column's
        /// widths, name and state. For example, 3 visible columns give 3 keys, 3 GetColumnInfo
        /// calls and 3 ShellColumns in view order, each with HasChanged false.
        /// </summary>
        private List<ShellColumn> GetColumns(CM_ENUM_FLAGS flags, bool throwOnError)
        {
            var result = new List<ShellColumn>();
            if (!(_view is IColumnManager cm))
            {
                if (throwOnError)
                {
                    throw new NotSupportedException();
                }
                return result;
            }
            cm.GetColumnCount(flags, out int count).ThrowOnError(throwOnError);
            if (count > 0)
            {
                // Sized from GetColumnCount, and the same length is passed back so the view fills
                // exactly that many keys.
                var infos = new PropertyKey[count];
                cm.GetColumns(flags, infos, infos.Length).ThrowOnError(throwOnError);
                for (int i = 0; i < infos.Length; ++i)
                {
                    // cbSize must hold the structure size, and dwMask selects which fields
                    // GetColumnInfo fills.
                    var info = new CM_COLUMNINFO
                    {
                        cbSize = Marshal.SizeOf<CM_COLUMNINFO>(),
                        dwMask = CM_MASK.CM_MASK_WIDTH | CM_MASK.CM_MASK_DEFAULTWIDTH | CM_MASK.CM_MASK_IDEALWIDTH | CM_MASK.CM_MASK_NAME | CM_MASK.CM_MASK_STATE
                    };
                    cm.GetColumnInfo(ref infos[i], ref info).ThrowOnError(throwOnError);
                    var column = new ShellColumn(infos[i])
                    {
                        DefaultWidth = info.uDefaultWidth,
                        IdealWidth = info.uIdealWidth,
                        Name = info.wszName,
                        State = info.dwState,
                        Width = info.uWidth,
                        HasChanged = false
                    };
                    result.Add(column);
                }
            }
            return result;
        }

        /// <summary>
        /// A null menu throws. A view without IContextMenuSite returns E_NOINTERFACE without
        /// throwing, even when throwOnError is true. A missing position becomes a default POINT at
        /// 0,0.
        /// </summary>
        public int DoContextMenuPopup(object contextMenu, CMF flags = CMF.CMF_NORMAL, POINT? position = null, bool throwOnError = true)
        {
            if (contextMenu == null)
            {
                throw new ArgumentNullException(nameof(contextMenu));
            }
            if (!(_view is IContextMenuSite cms))
            {
                return unchecked((int)0x80004002); // E_NOINTERFACE
            }
            return cms.DoContextMenuPopup(contextMenu, flags, position ?? default(POINT)).ThrowOnError(throwOnError);
        }

        /// <summary>
        /// Delegates to a SetAccessibleName helper on the view that takes the throwOnError flag.
        /// </summary>
        public int SetAccessibleName(string name, bool throwOnError = true)
        {
            return _view.SetAccessibleName(name, throwOnError);
        }
        public int Refresh(bool throwOnError = true)
        {
            return _view.Refresh().ThrowOnError(throwOnError);
        }

        /// <summary>
        /// A zero pidl with SVSI_DESELECTOTHERS clears the whole selection.
        /// </summary>
        public int DeselectAllItems(bool throwOnError = true)
        {
            return SelectItem(IntPtr.Zero, SVSIF.SVSI_DESELECTOTHERS, throwOnError: throwOnError);
        }

        /// <summary>
        /// A null item selects with a zero pidl. Otherwise only the last id of the item's list is
        /// passed, because IShellView.SelectItem expects an id relative to the view's folder.
        /// </summary>
        public int SelectItem(Item item, SVSIF flags = SVSIF.SVSI_SELECT, POINT? newPosition = null, bool throwOnError = true)
        {
            if (item == null)
            {
                return SelectItem(IntPtr.Zero, flags, newPosition, throwOnError);
            }
            var idl = new ShellItemIdList(item.IdList.Last);
            return SelectItem(idl, flags, newPosition, throwOnError);
        }

        public int SelectItem(ShellItemIdList idList, SVSIF flags = SVSIF.SVSI_SELECT, POINT? newPosition = null, bool throwOnError = true)
        {
            if (idList == null)
            {
                return SelectItem(IntPtr.Zero, flags, newPosition, throwOnError);
            }
            // The copied id list is handed to ComMemory, which frees that copy when disposed.
            using (var memory = new ShellN.ComMemory(idList.CopyToPointer()))
            {
                return SelectItem(memory.Pointer, flags, newPosition, throwOnError);
            }
        }

        /// <summary>
        /// When a position is given and IShellView2 is available, the POINT is copied into
        /// temporary COM memory for SelectAndPositionItem. Otherwise plain SelectItem is used and
        /// the position is ignored.
        /// </summary>
        public int SelectItem(IntPtr pidl, SVSIF flags = SVSIF.SVSI_SELECT, POINT? newPosition = null, bool throwOnError = true)
        {
            if (newPosition != null && _view2 != null)
            {
                using (var memory = new ShellN.ComMemory(newPosition.Value))
                {
                    return _view2.SelectAndPositionItem(pidl, flags, memory.Pointer).ThrowOnError(throwOnError);
                }
            }
            return _view.SelectItem(pidl, flags).ThrowOnError(throwOnError);
        }

        /// <summary>
        /// A null sequence returns S_OK with no change. SetColumns replaces the visible set in the
        /// given order, then each column's info is applied. The result is the first nonzero value
        /// from those per-column calls, or 0 when all return 0; with throwOnError false, returns of
        /// 0, 1 and then an error give 1.
        /// </summary>
        public int SetVisibleColumns(IEnumerable<ShellColumn> columns, bool throwOnError = true)
        {
            if (columns == null)
            {
                return HResults.S_OK;
            }
            if (!(_view is IColumnManager cm))
            {
                if (throwOnError)
                {
                    throw new NotSupportedException();
                }
                return unchecked((int)0x80070032); // HRESULT of ERROR_NOT_SUPPORTED
            }
            var array = columns?.ToArray();
            var infos = array.Select(c => c.PropertyKey).ToArray();
            var hr = cm.SetColumns(infos, infos.Length);
            if (hr.IsError)
            {
                return hr.ThrowOnError(throwOnError);
            }
            int result = 0;
            for (int i = 0; i < infos.Length; ++i)
            {
                var r = SetColumn(cm, array[i]).ThrowOnError(throwOnError);
                if (r != 0 && result == 0)
                {
                    result = r;
                }
            }
            return result;
        }

        /// <summary>
        /// Widths and state are always written, but the name flag is set only for a non-null name,
        /// so a null name leaves the view's existing title. The key is copied to a local because
        /// SetColumnInfo takes it by ref.
        /// </summary>
        private HRESULT SetColumn(IColumnManager cm, ShellColumn column)
        {
            var info = new CM_COLUMNINFO
            {
                cbSize = Marshal.SizeOf<CM_COLUMNINFO>(),
                dwMask = CM_MASK.CM_MASK_WIDTH | CM_MASK.CM_MASK_DEFAULTWIDTH | CM_MASK.CM_MASK_IDEALWIDTH | CM_MASK.CM_MASK_STATE
            };
            if (column.Name != null)
            {
                info.dwMask |= CM_MASK.CM_MASK_NAME;
            }
            info.dwState = column.State;
            info.uDefaultWidth = column.DefaultWidth;
            info.uIdealWidth = column.IdealWidth;
            info.uWidth = column.Width;
            info.wszName = column.Name;
            var pk = column.PropertyKey;
            return cm.SetColumnInfo(ref pk, ref info);
        }

        /// <summary>
        /// When the key is not yet visible, the column is appended to the end of the current
        /// visible list and the whole set is rewritten. When it is already visible, only its width,
        /// state and name are updated in place.
        /// </summary>
        public int SetVisibleColumn(ShellColumn column, bool throwOnError = true)
        {
            if (column == null)
            {
                throw new ArgumentNullException(nameof(column));
            }
            var columns = GetColumns(CM_ENUM_FLAGS.CM_ENUM_VISIBLE, throwOnError);
            if (columns.FirstOrDefault(c => c.PropertyKey == column.PropertyKey) == null)
            {
                columns.Add(column);
                return SetVisibleColumns(columns, throwOnError);
            }
            if (!(_view is IColumnManager cm))
            {
                if (throwOnError)
                {
                    throw new NotSupportedException();
                }
                return unchecked((int)0x80070032); // HRESULT of ERROR_NOT_SUPPORTED
            }
            return SetColumn(cm, column).ThrowOnError(throwOnError);
        }

        /// <summary>
        /// Returns false when the key is not among the visible columns. Otherwise it rewrites the
        /// visible set without it and returns true for any non-negative HRESULT, S_FALSE included.
        /// </summary>
        public bool RemoveVisibleColumn(PropertyKey key, bool throwOnError = true)
        {
            var columns = GetColumns(CM_ENUM_FLAGS.CM_ENUM_VISIBLE, throwOnError);
            var c = columns.FirstOrDefault(c2 => c2.PropertyKey == key);
            if (c == null)
            {
                return false;
            }
            if (!columns.Remove(c))
            {
                return false;
            }
            return SetVisibleColumns(columns, throwOnError) >= 0;
        }

        /// <summary>
        /// Destroys the view's window through the wrapped view.
        /// </summary>
        public int DestroyViewWindow(bool throwOnError = true)
        {
            return _view.DestroyViewWindow().ThrowOnError(throwOnError);
        }

        /// <summary>
        /// Asks the view to persist its current view state.
        /// </summary>
        public int SaveViewState(bool throwOnError = true)
        {
            return _view.SaveViewState().ThrowOnError(throwOnError);
        }

        /// <summary>
        /// Passes the requested activation state straight to the view.
        /// </summary>
        public int UIActivate(SVUIA_STATUS state, bool throwOnError = true)
        {
            return _view.UIActivate(state).ThrowOnError(throwOnError);
        }

        /// <summary>
        /// Builds a MSG from the parts; a missing point becomes 0,0 and time defaults to 0.
        /// </summary>
        public int TranslateAccelerator(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, int time = 0, POINT? pt = null, bool throwOnError = true)
        {
            System.Windows.Interop.MSG msg = new System.Windows.Interop.MSG
            {
                message = message,
                hwnd = hwnd,
                wParam = wParam,
                lParam = lParam,
                time = time,
                pt_x = pt?.x ?? 0,
                pt_y = pt?.y ?? 0
            };
            return _view.TranslateAcceleratorW(ref msg).ThrowOnError(throwOnError);
        }
    }
}
