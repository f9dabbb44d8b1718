/*
 * Wraps Windows Shell context menus. It gets an IContextMenu from an item, the shell New or Send
 * To objects, or SHCreateDefaultContextMenu, and lets it fill a native menu. It then copies that
 * menu into a MenuItem tree, or shows it with TrackPopupMenu and invokes the chosen command.
 * Native menu handles live only inside each call; a Menu keeps the extracted items and the COM
 * object that Invoke later drives. Without a caller window, a hidden VirtualWindow forwards menu
 * messages to the IContextMenu3 that DoMenu stores in a window property. VirtualFolder serves as a
 * minimal IShellFolder and site.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ValviVan.Core.Utilities;
using ShellN;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using HRESULTS = ShellN.HRESULT;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// Represents a <see cref="Menu"/>.
    /// </summary>
    public sealed class Menu : IDisposable
    {
        /// <summary>
        /// The COM menu object the items were extracted from. Invoke sends its commands here, so it
        /// must stay alive as long as the Menu is used.
        /// </summary>
        internal IContextMenu2 _menu;

        /// <summary>
        /// Sent by hand after QueryContextMenu so handlers that fill submenus lazily add their
        /// entries before the menu is read.
        /// </summary>
        private const int WM_INITMENUPOPUP = 0x0117;

        /// <summary>
        /// Builds the shell's default context menu from a DEFCONTEXTMENU. The requested interface
        /// comes back as a plain IUnknown object, and the caller casts it.
        /// </summary>
        [DllImport("shell32", CharSet = CharSet.Unicode, PreserveSig = true)]
        private static extern HRESULT SHCreateDefaultContextMenu(ref DEFCONTEXTMENU pdcm,
            [In, MarshalAs(UnmanagedType.LPStruct)]
            Guid riid,
            [Out, MarshalAs(UnmanagedType.IUnknown)]
            out object ppv);

        /// <summary>
        /// Passes an existing Menu through unchanged. It wraps a raw IContextMenu2 in a new Menu.
        /// Any other object, including null, gives null.
        /// </summary>
        public static Menu FromNativeObject(object obj)
        {
            Menu menu = obj as Menu;
            if (menu != null)
                return menu;

            IContextMenu2 menu2 = obj as IContextMenu2;
            if (menu2 != null)
                return new Menu(menu2);

            return null;
        }

        /// <summary>
        /// Top-level items only. Submenu entries hang off each MenuItem and are filled recursively
        /// by ExtractMenu.
        /// </summary>
        private readonly List<MenuItem> _items = new List<MenuItem>();

        /// <summary>
        /// Initializes a new instance of the <see cref="Menu"/> class.
        /// </summary>
        /// <param name="menu">The <see cref="IContextMenu"/> instance.</param>
        internal Menu(IContextMenu2 menu)
        {
            _menu = menu;
        }

        /// <summary>
        /// Gets the native <see cref="IContextMenu2"/> object.
        /// </summary>
        [Browsable(false)]
        public object NativeObject => _menu;

        /// <summary>
        /// Gets the menu items.
        /// </summary>
        /// <value>
        /// The menu items.
        /// </value>
        public IReadOnlyList<MenuItem> Items => _items;

        /// <summary>
        /// Gets all of the menu items.
        /// </summary>
        /// <value>
        /// All of the menu items.
        /// </value>
        public IEnumerable<MenuItem> AllItems
        {
            // Depth-first, pre-order walk. Each item is yielded before all of its descendants, so
            // for A(A1, A2), B the order is A, A1, A2, B.
            get
            {
                foreach (MenuItem item in Items)
                {
                    yield return item;

                    foreach (MenuItem subitem in item.AllItems)
                    {
                        yield return subitem;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="MenuItem"/> associated with the specified new menu verb.
        /// </summary>
        /// <param name="verb">The verb.</param>
        /// <returns>A <see cref="MenuItem"/> instance associated with the new menu verb.</returns>
        public MenuItem GetItemFromNewMenuVerb(string verb)
        {
            // Empty input ends the lookup early with null, and so does any other value Nullify
            // turns into null.
            verb = Conversions.Nullify(verb);

            if (verb == null)
                return null;

            string progid;

            // The two built-in New verbs have no registry class of their own, so they are mapped
            // to the class whose display name the New menu shows: Folder for NewFolder and .lnk
            // for NewLink. Any other verb, such as an extension, is looked up as given.
            if (Conversions.EqualsIgnoreCase(verb, "NewFolder", false))
            {
                progid = "Folder";
            }
            else if (Conversions.EqualsIgnoreCase(verb, "NewLink", false))
            {
                progid = ".lnk";
            }
            else
            {
                progid = verb;
            }

            // The match is by display text, because New menu items are identified here by the
            // friendly type name and not by a command verb.
            string name = GetFriendlyName(progid);

            if (name == null)
                return null;

            // Compares case-insensitively against every item at any depth and returns the first
            // match in AllItems order, or null.
            return AllItems.FirstOrDefault(i => Conversions.EqualsIgnoreCase(i.DisplayText, name, false));
        }

        /// <summary>
        /// Follows HKEY_CLASSES_ROOT default values from key to key and returns the last name that
        /// could be found. For example, if .txt has the default value txtfile, and txtfile has the
        /// default value Text Document, and no key named Text Document exists, the result is Text
        /// Document.
        /// </summary>
        private static string GetFriendlyName(string progid)
        {
            progid = Conversions.Nullify(progid);

            if (progid == null)
                return null;

            string friendlyName;

            // A missing key ends the chain with null. The caller at that level then falls back to
            // its own default value.
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(progid))
            {
                if (key == null)
                    return null;

                // Reads the unnamed default value. Values that are not strings become null.
                friendlyName = key.GetValue(null) as string;

                // Recursion only happens when the value differs from the key name, which stops a
                // key whose default value names itself. A deeper null result means the chain
                // ended, so this level's value is returned instead.
                if (!String.IsNullOrWhiteSpace(friendlyName) && !Conversions.EqualsIgnoreCase(friendlyName, progid, false))
                {
                    string result = GetFriendlyName(friendlyName);

                    if (result != null)
                        return result;

                    return friendlyName;
                }
            }

            // Reached when the value is blank or equals the key name. A blank or non-string value
            // is returned as it is, so it may be null or whitespace.
            return friendlyName;
        }

        /// <summary>
        /// Creates a new item using a new item menu verb.
        /// </summary>
        /// <param name="verb">The menu verb; either a file extension, such as <c>.txt</c> or a <c>NewXxx</c> verb.</param>
        /// <param name="options">Specifies the <see cref="CreateNewItemOptions"/>.</param>
        /// <param name="throwOnError">Determines whether exceptions are thrown, or HRESULT values are returned.</param>
        /// <returns></returns>
        public static string CreateNewItem(string verb, CreateNewItemOptions options = null, bool throwOnError = true)
        {
            // Returns the full path of the new file or folder, or null when nothing new appeared
            // or an error was suppressed.
            if (verb == null)
                throw new ArgumentNullException(nameof(verb));

            options = options ?? new CreateNewItemOptions();

            // Records every entry present before the verb runs, so that afterwards any path not in
            // this set counts as the created item. The comparison ignores case, as Windows paths
            // do.
            HashSet<string> existingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string itemExtension = null;

            // The extension decides which placeholder files are worth creating. For verbs such as
            // NewFolder it stays null.
            if (verb.StartsWith("."))
            {
                itemExtension = verb;
            }
            else if (Conversions.EqualsIgnoreCase(verb, "NewLink", false))
            {
                itemExtension = ".lnk";
            }

            bool temp = false;

            // Without a target, the work happens in a fresh uniquely named temp folder. The
            // caller-supplied existing names are recreated there as empty placeholders, so the
            // shell picks a non-clashing name, as it would in the real folder.
            if (options.TargetPath == null)
            {
                temp = true;
                // The caller's options object is changed here: TargetPath now points at the temp
                // folder, and the catch block uses that value for cleanup.
                options.TargetPath = Path.Combine(Path.GetTempPath(), "~sbcni" + Guid.NewGuid().ToString("N"));
                IOUtilities.FileCreateDirectory(Path.Combine(options.TargetPath, "dummy"), true);

                if (options.ExistingFileNames != null)
                {
                    foreach (string existingFileName0 in options.ExistingFileNames)
                    {
                        string existingFileName = Conversions.Nullify(existingFileName0);

                        // Names that are not valid file names, including null, are silently
                        // skipped.
                        if (IOUtilities.PathIsValidFileName(existingFileName))
                        {
                            // Only placeholders with the same extension as the new item can affect
                            // the name the shell chooses, so only those are created, as
                            // zero-length files.
                            if (Conversions.EqualsIgnoreCase(Path.GetExtension(existingFileName), itemExtension, false))
                            {
                                string fullPath = Path.Combine(options.TargetPath, existingFileName);
                                File.WriteAllBytes(fullPath, Array.Empty<byte>());
                                existingPaths.Add(fullPath);
                            }
                        }
                    }
                }

                // Folder placeholders are created whatever the extension, and are also recorded as
                // pre-existing.
                if (options.ExistingFolderNames != null)
                {
                    foreach (string existingFolderName0 in options.ExistingFolderNames)
                    {
                        string existingFolderName = Conversions.Nullify(existingFolderName0);

                        if (IOUtilities.PathIsValidFileName(existingFolderName))
                        {
                            string fullPath = Path.Combine(options.TargetPath, existingFolderName);
                            Directory.CreateDirectory(fullPath);
                            existingPaths.Add(fullPath);
                        }
                    }
                }
            }
            else
            {
                // With a real target folder, its current entries are only recorded. Nothing is
                // created or deleted there.
                foreach (Win32FindData findData in Win32FindData.EnumerateFileSystemEntries(options.TargetPath, Win32FindDataEnumerateOptions.None, false))
                {
                    existingPaths.Add(findData.FullName);
                }
            }

            try
            {
                // The shell New menu must be created on an STA thread, so the whole
                // create-and-scan step runs through EnsureSTAThreadTask. The caller blocks on
                // Result.
                return TaskUtilities.EnsureSTAThreadTask(() =>
                {
                    // Any step that yields null here just skips the invoke, and the scan below
                    // then finds nothing new.
                    Item folder = Item.FromParsingName(options.TargetPath, throwOnError: throwOnError);

                    if (folder != null)
                    {
                        // DontIncludeTopMenuItem makes the New submenu's entries the menu's own
                        // items, so the verb is looked up among them directly.
                        Menu menu = NewFromIDList(folder, BuildMenuOptions.DontIncludeTopMenuItem, throwOnError: throwOnError);

                        if (menu != null)
                        {
                            menu.Invoke(new MenuInvokeOptions
                            {
                                Verb = verb
                            }, throwOnError: throwOnError);
                        }
                    }

                    string result = null;

                    // The rescan runs after Invoke returns, so anything the verb created
                    // synchronously is visible here.
                    foreach (Win32FindData findData in Win32FindData.EnumerateFileSystemEntries(options.TargetPath, Win32FindDataEnumerateOptions.None, false))
                    {
                        // If several new entries appear, the last one enumerated is returned.
                        if (!existingPaths.Contains(findData.FullName))
                        {
                            result = findData.FullName;
                        }
                        else if (temp)
                        {
                            // In temp mode, the placeholders are removed as they are met, so the
                            // temp folder is left holding only the created item.
                            IOUtilities.FileDelete(findData.FullName, true, throwOnError: throwOnError);
                        }
                    }

                    // Nothing was created, so the temp folder is deleted. The caller then gets
                    // null and no leftover folder.
                    if (result == null && temp)
                    {
                        IOUtilities.DirectoryDelete(options.TargetPath, true, false);
                    }

                    return result;
                }).Result;
            }
            catch
            {
                // Any failure, including one wrapped by the task's Result, removes the temp folder
                // before the exception is rethrown or null is returned.
                if (temp && options.TargetPath != null)
                {
                    IOUtilities.DirectoryDelete(options.TargetPath, true, false);
                }

                if (throwOnError)
                    throw;

                return null;
            }
        }

        /// <summary>
        /// Invokes the operation associated with the specified menu verb on the <see cref="Menu"/>.
        /// </summary>
        /// <param name="options">Specifies the <see cref="MenuInvokeOptions"/>.</param>
        /// <param name="throwOnError">Determines whether an exception is thrown, or an <see cref="HRESULT"/> is returned.</param>
        /// <returns>An <see cref="HRESULT"/>.</returns>
        public int Invoke(MenuInvokeOptions options, bool throwOnError = true)
        {
            // Builds a CMINVOKECOMMANDINFOEX from the options and frees every string it allocated
            // after InvokeCommand returns, whether or not it threw.
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            bool freeVerb = false;
            CMINVOKECOMMANDINFOEX info = new CMINVOKECOMMANDINFOEX();
            info.cbSize = Marshal.SizeOf<CMINVOKECOMMANDINFOEX>();
            info.fMask = options.Mask;
            info.hwnd = options.Hwnd;

            // When Verb is blank, VerbAsid is used, if set. It is an integer command id cast into
            // the verb pointers, so nothing is allocated and nothing is freed. If neither is set,
            // both verb pointers stay zero.
            if (String.IsNullOrWhiteSpace(options.Verb))
            {
                if (options.VerbAsid != null)
                {
                    info.lpVerbW = (IntPtr)options.VerbAsid.Value;
                    info.lpVerb = info.lpVerbW;
                }
            }
            else
            {
                // A text verb is supplied in both ANSI and Unicode forms. Setting
                // CMIC_MASK_UNICODE tells the handler to read the W fields.
                info.lpVerbW = Marshal.StringToCoTaskMemUni(options.Verb);
                info.lpVerb = Marshal.StringToCoTaskMemAnsi(options.Verb);
                info.fMask |= CMIC_MASK.CMIC_MASK_UNICODE;
                freeVerb = true;
            }

            // Directory and parameters are supplied only in Unicode, so each one also forces the
            // Unicode flag.
            if (!String.IsNullOrWhiteSpace(options.Directory))
            {
                info.lpDirectoryW = Marshal.StringToCoTaskMemUni(options.Directory);
                info.fMask |= CMIC_MASK.CMIC_MASK_UNICODE;
            }

            if (!String.IsNullOrWhiteSpace(options.Parameters))
            {
                info.lpParametersW = Marshal.StringToCoTaskMemUni(options.Parameters);
                info.fMask |= CMIC_MASK.CMIC_MASK_UNICODE;
            }

            // Icon, hot key and point are each copied only when set, and each sets the mask bit
            // that tells the handler the field is valid.
            if (options.IconHandle != IntPtr.Zero)
            {
                info.hIcon = options.IconHandle;
                info.fMask |= CMIC_MASK.CMIC_MASK_ICON;
            }

            if (options.HotKey != 0)
            {
                info.dwHotKey = options.HotKey;
                info.fMask |= CMIC_MASK.CMIC_MASK_HOTKEY;
            }

            if (options.Point != null)
            {
                info.ptInvoke = options.Point.Value;
                info.fMask |= CMIC_MASK.CMIC_MASK_PTINVOKE;
            }

            info.nShow = options.Show;

            try
            {
                // The HRESULT from InvokeCommand is returned as an int after ThrowOnError, which
                // may throw when throwOnError is true.
                return _menu.InvokeCommand(ref info).ThrowOnError(throwOnError);
            }
            finally
            {
                // Only pointers that were actually allocated are freed. The verb pointers are
                // freed only when freeVerb is set, because an integer VerbAsid is not a memory
                // block.
                if (info.lpDirectoryW != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(info.lpDirectoryW);

                if (info.lpParametersW != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(info.lpParametersW);

                if (freeVerb)
                {
                    if (info.lpVerb != IntPtr.Zero)
                        Marshal.FreeCoTaskMem(info.lpVerb);

                    if (info.lpVerbW != IntPtr.Zero)
                        Marshal.FreeCoTaskMem(info.lpVerbW);
                }
            }
        }

        /// <summary>
        /// Creates a context menu for the specified <see cref="Item"/>.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="options">Menu-building options.</param>
        /// <param name="context">Specifies the <see cref="IBindCtx"/> instance.</param>
        /// <param name="flags">Specifies the context menu flags.</param>
        /// <param name="throwOnError">Determines whether an exception is thrown, or <c>null</c> is returned.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="item"/> is <c>null</c>.
        /// </exception>
        public static Menu ContextFromItem(Item item, BuildMenuOptions options = BuildMenuOptions.None, IBindCtx context = null, CMF flags = CMF.CMF_NORMAL, object site = null, bool throwOnError = true)
        {
            // Binds the item's UI object handler to get its IContextMenu. When throwOnError is
            // false, a failed bind or a missing IContextMenu2 gives null instead of an exception.
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            item._item.BindToHandler(context, BHID.BHID_SFUIObject, typeof(IContextMenu).GUID, out var result).ThrowOnError(throwOnError);

            if (result == null)
                return null;

            IContextMenu2 cm;

            // The direct cast throws InvalidCastException when the handler lacks IContextMenu2.
            // The as cast returns null instead.
            if (throwOnError)
            {
                cm = (IContextMenu2)result;
            }
            else
            {
                cm = result as IContextMenu2;

                if (cm == null)
                    return null;
            }

            // The site is set on the menu object only while the native menu is built and read. The
            // lambda's Menu is the result of WithSite.
            return ShellUtilities.WithSite(cm, site, () =>
            {
                nint menuHandle = ShellUtilities.CreateMenu();

                try
                {
                    // Entries are inserted at position 0 of an empty menu, with command ids from 0
                    // through 0x7FFF, so each item's Id is the offset that InvokeCommand expects.
                    cm.QueryContextMenu(menuHandle, 0, 0, 0x7FFF, flags).ThrowOnError(throwOnError);

                    // Popup-initialization failures are ignored unless the caller asked for them
                    // to throw, because many handlers do not handle this message.
                    bool throwOnInitPopupFailures = throwOnError && options.HasFlag(BuildMenuOptions.ThrowOnWM_INITMENUPOPUPFailures);
                    cm.HandleMenuMsg(WM_INITMENUPOPUP, menuHandle, IntPtr.Zero).ThrowOnError(throwOnInitPopupFailures);
                    // The native menu handle is destroyed in the finally. The Menu keeps only the
                    // extracted MenuItem data and the COM object.
                    Menu shellMenu = new Menu(cm);
                    ExtractMenu(shellMenu, shellMenu._items, menuHandle, options.HasFlag(BuildMenuOptions.IncludeBitmaps), cm);
                    return shellMenu;
                }
                finally
                {
                    ShellUtilities.DestroyMenu(menuHandle);
                }
            }, throwOnError);
        }

        public static Menu ContextFromIDList(IWithIdList idList, BuildMenuOptions options = BuildMenuOptions.None, IBindCtx context = null, CMF flags = CMF.CMF_NORMAL, object site = null, bool throwOnError = true)
        {
            // Any failure to resolve the ID list gives null rather than an exception, whatever
            // throwOnError says. The IntPtr overload below behaves the same way.
            Item item = Item.FromIDList(idList, true);

            if (item == null)
                return null;

            return ContextFromItem(item, options, context, flags, site, throwOnError);
        }

        public static Menu ContextFromIDList(IntPtr pidl, BuildMenuOptions options = BuildMenuOptions.None, IBindCtx context = null, CMF flags = CMF.CMF_NORMAL, object site = null, bool throwOnError = true)
        {
            Item item = Item.FromIDList(pidl, true);

            if (item == null)
                return null;

            return ContextFromItem(item, options, context, flags, site, throwOnError);
        }

        /// <summary>
        /// Initializes a shell extension, such as the New menu, for the folder pidl, then reads its
        /// items. The extension places its entries in a submenu at position 0 of a temporary menu.
        /// </summary>
        private static Menu SubMenuFromIDList(IShellExtInit init, IntPtr pidl, BuildMenuOptions options, CMF flags, IDataObject dataObject, object site, bool avoidNewMenuHang, bool throwOnError)
        {
            IContextMenu2 cm;

            // Same cast rule as ContextFromItem: a hard cast when throwing, otherwise null on a
            // missing IContextMenu2.
            if (throwOnError)
            {
                cm = (IContextMenu2)init;
            }
            else
            {
                cm = init as IContextMenu2;

                if (cm == null)
                    return null;
            }

            // Initialize must run before QueryContextMenu, because the extension learns its target
            // folder here.
            init.Initialize(pidl, dataObject, IntPtr.Zero).ThrowOnError(throwOnError);

            return ShellUtilities.WithSite(cm, site, () =>
            {
                nint tempMenuHandle = ShellUtilities.CreateMenu();

                try
                {
                    // The HRESULT is kept in a variable so the same variable can be reused for the
                    // popup message below.
                    HRESULT hr = cm.QueryContextMenu(tempMenuHandle, 0, 0, 0x7FFF, flags);
                    hr.ThrowOnError(throwOnError);
                    // The handle of the submenu the extension added. Destroying the temporary
                    // parent in the finally also destroys this submenu.
                    nint menuHandle = ShellUtilities.GetSubMenu(tempMenuHandle, 0);

                    bool throwOnInitPopupFailures = throwOnError && options.HasFlag(BuildMenuOptions.ThrowOnWM_INITMENUPOPUPFailures);

                    // Only the New menu path passes true. Failing to open or set the event, for
                    // example when the event does not exist, is silently ignored.
                    if (avoidNewMenuHang)
                    {
                        try
                        {
                            // Avoid WM_INITMENUPOPUP hang (shell: namespace creation is performance constrained).
                            // See https://stackoverflow.com/a/14928762 and https://devblogs.microsoft.com/oldnewthing/20170227-00/?p=95755
                            EventWaitHandle evt = EventWaitHandle.OpenExisting("ShellNewConsolidationEvent64");

                            if (evt != null)
                            {
                                evt.Set();
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Sent to the submenu, not the parent, because the submenu is the popup whose
                    // contents the extension fills on demand.
                    hr = cm.HandleMenuMsg(WM_INITMENUPOPUP, menuHandle, IntPtr.Zero);
                    hr.ThrowOnError(throwOnInitPopupFailures);
                    Menu shellMenu = new Menu(cm);
                    // With DontIncludeTopMenuItem, the submenu's entries become the top-level
                    // items. Otherwise the single parent item is extracted, with the entries as
                    // its children.
                    ExtractMenu(shellMenu, shellMenu._items, options.HasFlag(BuildMenuOptions.DontIncludeTopMenuItem) ? menuHandle : tempMenuHandle, options.HasFlag(BuildMenuOptions.IncludeBitmaps), cm);
                    return shellMenu;
                }
                finally
                {
                    ShellUtilities.DestroyMenu(tempMenuHandle);
                }
            }, throwOnError);
        }

        /// <summary>
        /// Creates a context menu with a folder artifact.
        /// </summary>
        /// <param name="idList">The item list.</param>
        /// <param name="options">The menu-building options.</param>
        /// <param name="flags">The context menu appearance.</param>
        /// <param name="dataObject">Specifies the <see cref="IDataObject"/> instance.</param>
        /// <param name="site">The <see cref="IServiceProvider"/> instance.</param>
        /// <param name="throwOnError">Determines whether an exception is thrown on COM error, or a <see cref="HRESULT"/> value is returned.</param>
        /// <returns></returns>
        public static Menu NewFromIDList(IWithIdList idList, BuildMenuOptions options = BuildMenuOptions.None, CMF flags = CMF.CMF_NORMAL, IDataObject dataObject = null, object site = null, bool throwOnError = true)
        {
            // A null IdList is rejected before any pidl is built.
            if (idList == null)
                throw new ArgumentNullException(nameof(idList));

            if (idList.IdList == null)
                throw new ArgumentException(null, nameof(idList));

            // The pidl from ToPIDL is released when the using block ends, after the menu has been
            // built and extracted.
            using (var pidl = idList.ToPIDL())
            {
                return NewFromIDList(pidl.Pointer, options, flags, dataObject, site, throwOnError);
            }
        }

        /// <summary>
        /// Creates the shell New menu object for the folder pidl and reads its items through
        /// SubMenuFromIDList.
        /// </summary>
        public static Menu NewFromIDList(IntPtr pidl, BuildMenuOptions options = BuildMenuOptions.None, CMF flags = CMF.CMF_NORMAL, IDataObject dataObject = null, object site = null, bool throwOnError = true)
        {
            if (pidl == IntPtr.Zero)
                throw new ArgumentException(null, nameof(pidl));

            IShellExtInit newMenu = null;

            // Off an STA thread the cast fails with InvalidCastException, which is turned into
            // ThrowNotSTA's report.
            try
            {
                // This needs to be called on an STA thread.
                newMenu = (IShellExtInit)new ShellUtilities.NewMenu();
            }
            catch (InvalidCastException e)
            {
                ShellUtilities.ThrowNotSTA(e);
            }

            // The final true turns on the event signal, which avoids a hang before
            // WM_INITMENUPOPUP.
            return SubMenuFromIDList(newMenu, pidl, options, flags, dataObject, site, true, throwOnError);
        }

        // This function creates the list of menu items. It is recursive to walk the tree expanding submenus.
        private static void ExtractMenu(Menu menu, IList<MenuItem> items, nint menuHandle, bool includeBitmaps, IContextMenu2 cm, bool throwOnError = true)
        {
            // Reads each native item with GetMenuItemInfo, recursing into submenus, and appends a
            // MenuItem to items. When throwOnError is false, items that cannot be read are
            // skipped. Index is therefore the position in the extracted list, not the native
            // position.
            int itemCount = ShellUtilities.GetMenuItemCount(menuHandle);

            for (int i = 0; i < itemCount; i++)
            {
                MENUITEMINFO mii = new MENUITEMINFO();
                mii.cbSize = Marshal.SizeOf(typeof(MENUITEMINFO));
                mii.fMask = MIIM.MIIM_STATE | MIIM.MIIM_ID | MIIM.MIIM_SUBMENU | MIIM.MIIM_DATA | MIIM.MIIM_STRING | MIIM.MIIM_BITMAP | MIIM.MIIM_FTYPE;

                if (!ShellUtilities.GetMenuItemInfo(menuHandle, i, true, ref mii))
                {
                    if (throwOnError)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    continue;
                }

                if (mii.fType == MFT.MFT_STRING)
                {
                    // The first call returned only the text length in cch. The second call needs a
                    // buffer one character larger, for the terminator. For example, cch 5 gives a
                    // 12-character buffer and cch 6.
                    mii.dwTypeData = new string('\0', (mii.cch + 1) * 2);
                    mii.cch = mii.cch + 1;

                    if (!ShellUtilities.GetMenuItemInfo(menuHandle, i, true, ref mii))
                    {
                        if (throwOnError)
                        {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }

                        continue;
                    }
                }

                // Every item, including children, points at the same owning Menu, so each of them
                // can invoke commands through the same COM object.
                MenuItem menuItemInfo = new MenuItem(menu);

                // Children are extracted before this item's own fields are filled, but after its
                // MenuItem exists, so nested lists are complete when the item is added.
                if (mii.hSubMenu != IntPtr.Zero)
                {
                    // Hey, this item has submenus. Let's walk those too.
                    ExtractMenu(menu, menuItemInfo._items, mii.hSubMenu, includeBitmaps, cm, throwOnError);
                }

                menuItemInfo.Text = mii.dwTypeData;
                menuItemInfo.Id = mii.wID;
                menuItemInfo.Type = mii.fType;
                menuItemInfo.State = mii.fState;
                menuItemInfo.Index = items.Count;

                // A real bitmap handle is copied only when bitmaps were requested. Predefined
                // HBMMENU codes are always kept, as BitmapCode.
                if (ShellMenuItem.IsBitmap(mii.hbmpItem))
                {
                    if (includeBitmaps)
                    {
                        menuItemInfo.Bitmap = ShellMenuItem.GetBitmap(mii.hbmpItem);
                    }
                }
                else
                {
                    menuItemInfo.BitmapCode = (HBMMENU)(int)mii.hbmpItem;
                }

                // Separators have no command, so GetCommandString is asked only for real items,
                // using the item's command-id offset.
                if (!menuItemInfo.IsSeparator)
                {
                    menuItemInfo.Verb = ShellUtilities.GetCommandString(cm, menuItemInfo.Id);
                }

                items.Add(menuItemInfo);
            }
        }

        /// <summary>
        /// Disposes every top-level item and swallows any exception, so one failing item does not
        /// stop the others.
        /// </summary>
        public void Dispose()
        {
            foreach (var item in _items)
            {
                try { item.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Public entry point for a caller's own window procedure. It returns true when the stored
        /// menu handled the message, and then Result holds the reply.
        /// </summary>
        public static bool HandleContextMenuMessage(Message message)
        {
            return HandleContextMenuMessage(ref message);
        }

        private static bool HandleContextMenuMessage(ref Message message)
        {
            // Since IContextMenu3::HandleMenuMsg2 requires a pointer to the
            // result and we're the only ones that need it, we can be a bit
            // lazier and just stash the interface in the HWND's properties.
            // This is not thread-safe, but "you can't do that."
            IntPtr iunk = WindowsUtilities.GetProp(message.HWnd, typeof(Menu).FullName);
            // A property is present only while DoMenu is running for this window. Outside that
            // span the message is left to default processing.
            if (iunk != IntPtr.Zero)
            {
                IContextMenu3 cm3 = (IContextMenu3)Marshal.GetObjectForIUnknown(iunk);
                if (cm3 != null)
                {
                    // HandleMenuMsg2 lets owner-drawn or dynamic menu items answer drawing and
                    // measuring messages. Only a success HRESULT marks the message as handled.
                    HRESULT hr = cm3.HandleMenuMsg2(message.Msg, message.WParam, message.LParam, out IntPtr res);
                    if (hr.IsSuccess)
                    {
                        message.Result = res;
                        return true;
                    }
                }
            }
            return false;
        }

        // This is the same as CreateContextMenu, but is distinct because the API for getting a CLSID_NewMenu
        // is different than the context menu getter.
        public static int CreateNewMenu(IWithIdList idList, ContextMenuOptions options = null, bool throwOnError = true)
        {
            // Sets ExtractMenu to false on the options object it was given, because this overload
            // returns no Menu to read items from. The other overloads without an out Menu do the
            // same.
            options = options ?? new ContextMenuOptions();
            options.ExtractMenu = false;
            return CreateContextMenu(CLSID_NewMenu, idList, out var menu, options, throwOnError);
        }

        public static int CreateNewMenu(IDataObject dataObject, ContextMenuOptions options = null, bool throwOnError = true)
        {
            options = options ?? new ContextMenuOptions();
            options.ExtractMenu = false;
            return CreateContextMenu(CLSID_NewMenu, dataObject, out var menu, options, throwOnError);
        }

        public static int CreateSendToMenu(IWithIdList idList, ContextMenuOptions options = null, bool throwOnError = true)
        {
            options = options ?? new ContextMenuOptions();
            options.ExtractMenu = false;
            return CreateContextMenu(CLSID_SendToMenu, idList, out var menu, options, throwOnError);
        }

        public static int CreateSendToMenu(IDataObject dataObject, ContextMenuOptions options = null, bool throwOnError = true)
        {
            options = options ?? new ContextMenuOptions();
            options.ExtractMenu = false;
            return CreateContextMenu(CLSID_SendToMenu, dataObject, out var menu, options, throwOnError);
        }

        public static int CreateContextMenu(Guid clsid, IWithIdList idList, ContextMenuOptions options = null, bool throwOnError = true)
        {
            options = options ?? new ContextMenuOptions();
            options.ExtractMenu = false;
            return CreateContextMenu(clsid, idList, out var menu, options, throwOnError);
        }

        /// <summary>
        /// Turns the ID list into an Item, then into a data object, and goes through the
        /// data-object overload. Either conversion returning null gives E_FAIL.
        /// </summary>
        public static int CreateContextMenu(Guid clsid, IWithIdList idList, out Menu menu, ContextMenuOptions options = null, bool throwOnError = true)
        {
            menu = null;

            // An Item is used as it is. Any other IWithIdList is resolved first.
            Item item = idList as Item;

            if (item == null)
            {
                item = Item.FromIDList(idList, throwOnError);

                if (item == null)
                {
                    // E_FAIL
                    return unchecked((int)0x80004005);
                }
            }

            IDataObject dataObject = item.GetDataObject(null, throwOnError);

            if (dataObject == null)
                return unchecked((int)0x80004005); // E_FAIL

            return CreateContextMenu(clsid, dataObject, out menu, options, throwOnError);
        }

        public static int CreateContextMenu(Guid clsid, IDataObject dataObject, ContextMenuOptions options = null, bool throwOnError = true)
        {
            options = options ?? new ContextMenuOptions();
            options.ExtractMenu = false;
            return CreateContextMenu(clsid, dataObject, out var menu, options, throwOnError);
        }

        /// <summary>
        /// Creates the COM object for the CLSID, initializes it, then shows and or extracts the
        /// menu through DoMenu. A nonzero HRESULT from initialization is returned at once.
        /// </summary>
        public static int CreateContextMenu(Guid clsid, IDataObject dataObject, out Menu menu, ContextMenuOptions options = null, bool throwOnError = true)
        {
            menu = null;

            // Activation failures and a missing IShellExtInit surface as exceptions here, whatever
            // throwOnError says.
            Type t = Type.GetTypeFromCLSID(clsid);
            IShellExtInit obj = (IShellExtInit)Activator.CreateInstance(t);

            int hr;

            // The New menu is initialized with a folder pidl and no data object, so the folder is
            // taken from the data object's item. A data object that yields no item gives E_FAIL.
            if (clsid == CLSID_NewMenu)
            {
                hr = unchecked((int)0x80004005); // E_FAIL
                Item item = Item.FromDataObject(dataObject, DATAOBJ_GET_ITEM_FLAGS.DOGIF_DEFAULT, false);

                if (item == null)
                    return hr;

                // The item's pidl is valid only inside WithPointer, so Initialize must run within
                // the callback.
                item.WithPointer(ptr =>
                {
                    hr = obj.Initialize(ptr, null, IntPtr.Zero).ThrowOnError(throwOnError);
                });
            }
            else
            {
                // Other extensions, such as Send To, are initialized with the data object and no
                // folder pidl.
                hr = obj.Initialize(IntPtr.Zero, dataObject, IntPtr.Zero).ThrowOnError(throwOnError);
            }

            if (hr != 0)
                return hr;

            IContextMenu cm = (IContextMenu)obj;
            options = options ?? new ContextMenuOptions();
            // A caller window must route menu messages to HandleContextMenuMessage itself.
            // Otherwise a hidden VirtualWindow is created, which does that in its WndProc.
            IntPtr handle = options.Hwnd;

            if (handle == IntPtr.Zero)
            {
                VirtualWindow window = new VirtualWindow();
                handle = window.Handle;
            }

            // The VirtualFolder serves as the default site and is disposed, freeing its pidl, once
            // DoMenu returns.
            using (VirtualFolder folder = new VirtualFolder(handle))
            {
                return DoMenu(handle, cm, out menu, options, folder, throwOnError);
            }
        }

        /// <summary>
        /// Shared core for every CreateXxxMenu path. It builds a popup menu, optionally extracts
        /// it, optionally tracks it and invokes the picked command, and returns an HRESULT or a
        /// Win32 error code.
        /// </summary>
        private static int DoMenu(IntPtr handle, IContextMenu cm, out Menu menu, ContextMenuOptions options, object folder, bool throwOnError)
        {
            menu = null;

            // The window property is what HandleContextMenuMessage reads. Release balances the
            // AddRef from GetIUnknownForObject, so the property holds the pointer without its own
            // reference. It is removed in the finally below.
            IntPtr ptr = Marshal.GetIUnknownForObject(cm);
            WindowsUtilities.SetProp(handle, typeof(Menu).FullName, ptr);
            Marshal.Release(ptr);
            Menu result = null;

            // The caller's Site wins. Otherwise the VirtualFolder is the site.
            object site = options.Site ?? folder;
            int hr;
            try
            {
                hr = ShellUtilities.WithSite(cm, site, () =>
                {
                    // When creation fails and errors are suppressed, the last Win32 error is
                    // returned as the result code.
                    nint menuHandle = ShellUtilities.CreatePopupMenu();

                    if (menuHandle == IntPtr.Zero)
                    {
                        if (throwOnError)
                        {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }

                        return Marshal.GetLastWin32Error();
                    }

                    try
                    {
                        // Negative results, meaning HRESULT failures, stop here. A success code
                        // goes on to extraction and tracking.
                        int hr_ = cm.QueryContextMenu(menuHandle, 0, 0, 0x7FFF, options.QueryContextMenuFlags)
                            .ThrowOnError(throwOnError);

                        if (hr_ < 0)
                        {
                            return hr_;
                        }

                        // Extraction requires IContextMenu2; the cast throws for objects that
                        // expose only IContextMenu.
                        if (options.ExtractMenu)
                        {
                            result = new Menu((IContextMenu2)cm);
                            ExtractMenu(result, result._items, menuHandle, false, (IContextMenu2)cm);
                        }

                        // A zero InvokeCommandShow means the menu is never shown, so the method
                        // only builds and extracts it and returns 0.
                        if (options.InvokeCommandShow != 0)
                        {
                            TPM TrackPopupMenuFlags = options.TrackPopupMenuFlags;
                            // TPM_RETURNCMD makes TrackPopupMenu return the chosen command id
                            // instead of posting WM_COMMAND. A return of 0 means the menu was
                            // dismissed.
                            TrackPopupMenuFlags |= TPM.TPM_RETURNCMD;
                            int i = ShellUtilities.TrackPopupMenu(menuHandle, TrackPopupMenuFlags, options.TrackPopupMenuX, options.TrackPopupMenuY, 0, handle, IntPtr.Zero);

                            if (i != 0)
                            {
                                CMINVOKECOMMANDINFOEX info = new CMINVOKECOMMANDINFOEX();
                                info.cbSize = Marshal.SizeOf<CMINVOKECOMMANDINFOEX>();
                                // Because idCmdFirst was 0, the returned id is also the offset
                                // InvokeCommand expects. It is passed in lpVerb as an integer, not
                                // a string.
                                info.lpVerb = (IntPtr)i;
                                info.hwnd = handle;
                                info.nShow = options.InvokeCommandShow;

                                CMIC_MASK mask = options.InvokeCommandFlags;

                                // Only the command id is passed, with no Unicode strings, icon or hot key.
                                mask &= ~CMIC_MASK.CMIC_MASK_UNICODE;
                                mask &= ~CMIC_MASK.CMIC_MASK_ICON;
                                mask &= ~CMIC_MASK.CMIC_MASK_HOTKEY;

                                if (options.InvokeCommandPoint != null)
                                {
                                    mask |= CMIC_MASK.CMIC_MASK_PTINVOKE;
                                    info.ptInvoke = options.InvokeCommandPoint.Value;
                                }

                                // The modifier keys are read when the command is invoked, so
                                // holding Ctrl or Shift at that moment is passed on to the
                                // handler.
                                if (Control.ModifierKeys.HasFlag(Keys.Control))
                                {
                                    mask |= CMIC_MASK.CMIC_MASK_CONTROL_DOWN;
                                }

                                if (Control.ModifierKeys.HasFlag(Keys.Shift))
                                {
                                    mask |= CMIC_MASK.CMIC_MASK_SHIFT_DOWN;
                                }

                                info.fMask = mask;

                                return cm.InvokeCommand(ref info).ThrowOnError(throwOnError);
                            }
                        }

                        return 0;
                    }
                    finally
                    {
                        // Destroys the popup after tracking and invoking, and also when a step
                        // fails.
                        ShellUtilities.DestroyMenu(menuHandle);
                    }
                }, throwOnError);
            }
            finally
            {
                // Runs even when WithSite throws, so no stale pointer stays on the window.
                WindowsUtilities.RemoveProp(handle, typeof(Menu).FullName);
            }

            menu = result;
            return hr;
        }

        // If idList is not a Desktop folder, then the menu will not appear.
        public static int CreateDefaultContextMenu(IWithIdList idList, ContextMenuOptions options = null, bool throwOnError = true)
        {
            // A single ID list is wrapped in a one-element array for the multi-item overload.
            if (idList == null)
                throw new ArgumentNullException(nameof(idList));

            return CreateDefaultContextMenu(new[] { idList }, options, throwOnError);
        }

        public static int CreateDefaultContextMenu(IEnumerable<IWithIdList> idLists, ContextMenuOptions options = null, bool throwOnError = true)
        {
            options = options ?? new ContextMenuOptions();
            options.ExtractMenu = false;
            return CreateDefaultContextMenu(idLists, out var menu, options, throwOnError);
        }

        // If idList is not a Desktop folder, then the menu will not appear.
        public static int CreateDefaultContextMenu(IEnumerable<IWithIdList> idLists, out Menu menu, ContextMenuOptions options = null, bool throwOnError = true)
        {
            // The same hidden-window rule as CreateContextMenu applies when Hwnd is zero.
            options = options ?? new ContextMenuOptions();
            IntPtr handle = options.Hwnd;

            if (handle == IntPtr.Zero)
            {
                VirtualWindow window = new VirtualWindow();
                handle = window.Handle;
            }

            using (VirtualFolder folder = new VirtualFolder(handle))
            {
                Menu resultMenu = null;

                // The pidl pointers from WithPointers are used only inside this callback, where
                // the menu is created and run to completion.
                int hr = idLists.WithPointers(ptrs =>
                {
                    DEFCONTEXTMENU dcm = new DEFCONTEXTMENU();
                    dcm.hwnd = handle; // if null, top-level windows that are not desktops are disabled
                    // With cidl 0, apidl stays zero and the default menu is built with no selected
                    // items.
                    dcm.cidl = ptrs.Count;
                    dcm.psf = folder;

                    if (ptrs.Count > 0)
                    {
                        // A native array of pidl pointers. For example, 3 items on a 64-bit
                        // process take 3 × 8 = 24 bytes, written one pointer at a time.
                        dcm.apidl = Marshal.AllocCoTaskMem(ptrs.Count * IntPtr.Size);
                        IntPtr idListPtr = dcm.apidl;

                        foreach (var ptr in ptrs)
                        {
                            Marshal.WriteIntPtr(idListPtr, ptr);
                            idListPtr += IntPtr.Size;
                        }
                    }

                    try
                    {
                        // A nonzero HRESULT ends the call without showing a menu.
                        int result = SHCreateDefaultContextMenu(ref dcm, typeof(IContextMenu).GUID, out var menu_).ThrowOnError(throwOnError);

                        if (result != 0)
                            return result;

                        IContextMenu cm = (IContextMenu)menu_;
                        return DoMenu(handle, cm, out resultMenu, options, folder, throwOnError);
                    }
                    finally
                    {
                        // The pointer array is freed even when DoMenu throws. The pidls it points
                        // to belong to WithPointers.
                        if (dcm.apidl != IntPtr.Zero)
                        {
                            Marshal.FreeCoTaskMem(dcm.apidl);
                        }
                    }
                });

                menu = resultMenu;
                return hr;
            }
        }

        /// <summary>
        /// Native DEFCONTEXTMENU layout, passed by reference to SHCreateDefaultContextMenu. Field
        /// order and types must match it. Only hwnd, psf, cidl and apidl are filled in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DEFCONTEXTMENU
        {
            public IntPtr hwnd;
            public IntPtr pcmcb;
            public IntPtr pidlFolder;
            public IShellFolder psf;
            public int cidl;
            public IntPtr apidl;
            public IntPtr punkAssociationInfo;
            public int cKeys;
            public IntPtr aKeys;
        }

        /// <summary>
        /// The class id used by CreateSendToMenu. The next field is the one used by CreateNewMenu,
        /// and CreateContextMenu also compares against it to choose how to initialize.
        /// </summary>
        private static readonly Guid CLSID_SendToMenu = new Guid("7ba4c740-9e81-11cf-99d3-00aa004ae837");
        private static readonly Guid CLSID_NewMenu = new Guid("d969a300-e7ff-11d0-a93b-00a0c90f2719");

        /// <summary>
        /// Invisible message-only target that gives shell menus an owner window and forwards menu
        /// messages to the stored IContextMenu3.
        /// </summary>
        private class VirtualWindow : NativeWindow, IDisposable
        {
            public VirtualWindow()
            {
                CreateHandle(new CreateParams());
            }

            /// <summary>
            /// Messages that the menu object handles are answered here and not passed on to default
            /// processing.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                if (HandleContextMenuMessage(ref m))
                {
                    return;
                }

                base.WndProc(ref m);
            }

            public void Dispose()
            {
                DestroyHandle();
            }
        }

        /// <summary>
        /// Minimal IShellFolder handed to SHCreateDefaultContextMenu and used as a site. It
        /// supplies data objects, associations, attributes and a window, and declines everything
        /// else.
        /// </summary>
        private class VirtualFolder : IShellFolder, IPersist, ShellUtilities.IPersistIDList, ShellUtilities.IPersist, IOleWindow, ShellN.IServiceProvider, IDisposable, ICustomQueryInterface
        {
            private nint _pidl;
            private readonly nint _hwnd;

            /// <summary>
            /// NotHandled leaves interface lookup to the runtime's standard COM callable wrapper.
            /// </summary>
            CustomQueryInterfaceResult ICustomQueryInterface.GetInterface(ref Guid iid, out nint ppv)
            {
                ppv = IntPtr.Zero;
                return CustomQueryInterfaceResult.NotHandled;
            }

            public VirtualFolder(nint hwnd)
            {
                _hwnd = hwnd;
                // Eight zero bytes form an ID list made only of its terminator, which is an empty
                // list. GetIDList and SHCreateDataObject use it as this folder's own pidl.
                _pidl = Marshal.AllocCoTaskMem(8);
                Marshal.WriteInt64(_pidl, 0);
            }

            /// <summary>
            /// Only two interfaces are served. IQueryAssociations needs exactly one non-null pidl,
            /// so other counts give E_INVALIDARG. IDataObject is built over all the given pidls.
            /// </summary>
            public HRESULT GetUIObjectOf(nint hwndOwner, int cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] nint[] apidl, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, nint rgfReserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppv)
            {
                ppv = null;

                if (riid == typeof(ShellUtilities.IQueryAssociations).GUID)
                {
                    if (cidl != 1 || apidl == null || apidl[0] == IntPtr.Zero)
                    {
                        // E_INVALIDARG
                        return unchecked((HRESULT)0x80070057);
                    }

                    HRESULT hrAss = ShellUtilities.SHCreateItemFromIDList(apidl[0], typeof(IShellItem).GUID, out var shellItem);

                    if (hrAss != HRESULT.S_OK)
                        return hrAss;

                    // The association array bound from the shell item supplies the
                    // IQueryAssociations that decides which verbs the default menu offers.
                    hrAss = shellItem.BindToHandler(null, ShellUtilities.BHID_AssociationArray, riid, out ppv);
                    return hrAss;
                }
                else if (riid == typeof(System.Runtime.InteropServices.ComTypes.IDataObject).GUID)
                {
                    return ShellDataObject.SHCreateDataObject(_pidl, cidl, apidl, null, riid, out ppv);
                }

                return unchecked((HRESULT)0x80004002); // E_NOINTERFACE
            }

            /// <summary>
            /// The result is the requested flags ANDed with each resolvable item's attributes. For
            /// example, asking for CANCOPY|CANDELETE when one item has only CANCOPY gives CANCOPY.
            /// Items that do not resolve, and cidl 0, leave the flags unchanged.
            /// </summary>
            public HRESULT GetAttributesOf(int cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] nint[] apidl, ref SFGAO rgfInOut)
            {
                SFGAO flags = rgfInOut;

                for (int i = 0; i < cidl; i++)
                {
                    Item item = Item.FromIDList(apidl[i], false);

                    if (item != null)
                    {
                        flags &= item.Attributes;
                    }
                }

                rgfInOut = flags;
                return HRESULT.S_OK;
            }

            /// <summary>
            /// Returns a fresh copy, so callers can free it without affecting _pidl.
            /// </summary>
            public HRESULT GetIDList(out nint ppidl)
            {
                ppidl = ShellUtilities.ILClone(_pidl);
                return HRESULT.S_OK;
            }

            /// <summary>
            /// phwnd is the address of the caller's HWND slot, so the handle is written through it.
            /// </summary>
            public HRESULT GetWindow(nint phwnd)
            {
                if (phwnd == IntPtr.Zero)
                    return (HRESULT)HRESULTS.E_INVALIDARG;

                Marshal.WriteIntPtr(phwnd, _hwnd);
                return HRESULT.S_OK;
            }

            public HRESULT QueryService([MarshalAs(UnmanagedType.LPStruct)] Guid siid, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out object ppvObj)
            {
                ppvObj = IntPtr.Zero;
                return unchecked((HRESULT)0x80004002); // E_NOINTERFACE
            }

            public HRESULT BindToObject(nint pidl, IBindCtx pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv)
            {
                ppv = null;
                return unchecked((HRESULT)0x80004002); // E_NOINTERFACE
            }

            public HRESULT BindToStorage(nint pidl, IBindCtx pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv)
            {
                ppv = null;
                return unchecked((HRESULT)0x80004002); // E_NOINTERFACE
            }

            public HRESULT CompareIDs(nint lParam, nint pidl1, nint pidl2)
            {
                return (HRESULT)1;
            }

            public HRESULT CreateViewObject(nint hwndOwner, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv)
            {
                ppv = null;
                return unchecked((HRESULT)0x80004002); // E_NOINTERFACE
            }

            public HRESULT EnumObjects(nint hwnd, SHCONTF grfFlags, out IEnumIDList ppenumIDList)
            {
                ppenumIDList = null;
                return unchecked((HRESULT)0x80004002); // E_NOINTERFACE
            }

            public HRESULT ParseDisplayName(nint hwnd, IBindCtx pbc, [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName, out int pchEaten, out nint ppidl, nint pdwAttributes)
            {
                pchEaten = 0;
                ppidl = IntPtr.Zero;
                return unchecked((HRESULT)0x80004001); // E_NOTIMPL
            }

            public HRESULT SetNameOf(nint hwnd, nint pidl, [MarshalAs(UnmanagedType.LPWStr)] string pszName, SHGDNF uFlags, out nint ppidlOut)
            {
                ppidlOut = IntPtr.Zero;
                return unchecked((HRESULT)0x80004005); // E_FAIL
            }

            public HRESULT GetClassID(out Guid pClassID)
            {
                pClassID = Guid.Empty;
                return HRESULT.S_OK;
            }

            public HRESULT SetIDList(byte[] pidl)
            {
                // E_FAIL
                return unchecked((HRESULT)0x80004005);
            }

            public HRESULT ContextSensitiveHelp(bool fEnterMode)
            {
                return HRESULT.S_OK;
            }

            /// <summary>
            /// Zeroes the caller's STRRET in the size that fits the process bitness before
            /// reporting failure. STRRET_64 fits 64-bit processes and STRRET_32 fits 32-bit ones.
            /// </summary>
            public HRESULT GetDisplayNameOf(nint pidl, SHGDNF uFlags, nint pName)
            {
                if (pName != IntPtr.Zero)
                {
                    if (IntPtr.Size == 8)
                    {
                        Marshal.StructureToPtr(new STRRET_64(), pName, false);
                    }
                    else
                    {
                        Marshal.StructureToPtr(new STRRET_32(), pName, false);
                    }
                }

                // E_FAIL
                return unchecked((HRESULT)0x80004005);
            }

            /// <summary>
            /// Frees the pidl once and zeroes the field, so a second Dispose does nothing.
            /// </summary>
            public void Dispose()
            {
                if (_pidl != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(_pidl);
                    _pidl = IntPtr.Zero;
                }
            }
        }
    }
}
