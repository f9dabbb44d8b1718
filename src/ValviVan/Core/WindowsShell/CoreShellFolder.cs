using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ValviVan.Core.Utilities;
using ShellN;
using IBindCtx = System.Runtime.InteropServices.ComTypes.IBindCtx;

namespace ValviVan.Core.WindowsShell
{
    // Rational: encapsulate IShellFolder

    /// <summary>
    /// A Shell folder object allows you to enumerate and manipulate the child objects within the folder and to bind to
    /// these child objects for further operations such as calling IContextMenu::InvokeCommand.
    /// </summary>
    public sealed class CoreShellFolder : IWithIdList
    {
        /// <summary>
        /// Resolved on first use from IPersistFolder2; stays null when the folder does not expose
        /// it or returns no pidl, and that null result is cached for the object's lifetime.
        /// </summary>
        private readonly Lazy<ShellItemIdList> _idList;
        /// <summary>
        /// Built with throwOnError false, so a failed bind caches null and later reads never retry
        /// or throw.
        /// </summary>
        private readonly Lazy<CoreShellFolder> _parent;
        /// <summary>
        /// Also non-throwing, so Item may be null for folders the shell cannot wrap as an item.
        /// </summary>
        private readonly Lazy<Item> _item;
        /// <summary>
        /// The wrapped shell folder; every member forwards to it, and it is never released by this
        /// class.
        /// </summary>
        internal readonly IShellFolder _folder;

        /// <summary>
        /// Internal so instances come only from a live IShellFolder, through FromClsid or the
        /// parent lookup.
        /// </summary>
        internal CoreShellFolder(IShellFolder folder)
        {
            _folder = folder;
            // Lazy rather than eager because each value needs a COM round trip that many callers
            // never use.
            _idList = new(GetIdList);
            _parent = new(() => GetParent(throwOnError: false));
            _item = new(() => Item.FromShellFolder(_folder));
        }

        /// <summary>
        /// Gets the underlying object.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public object NativeObject => _folder;

        /// <summary>
        /// Gets the absolute pidl of this folder.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public ShellItemIdList IdList => _idList.Value;

        /// <summary>
        /// Gets the class id (CLSID) of this folder.
        /// </summary>
        public Guid? ClassId
        {
            // Returns null rather than throwing when the folder does not implement IPersist.
            get
            {
                if (_folder is not IPersist persist)
                {
                    return null;
                }

                // The HRESULT is discarded, so a failing GetClassID still yields whatever value
                // was written to classId.
                persist.GetClassID(out Guid classId);
                return classId;
            }
        }
        
        /// <summary>
        /// Gets the parent.
        /// </summary>
        public CoreShellFolder Parent => _parent.Value;

        /// <summary>
        /// Gets this node display name.
        /// </summary>
        public string SHGDN_NORMAL => GetDisplayNameOf(flags: SHGDNF.SHGDN_NORMAL, throwOnError: false);

        /// <summary>
        /// Gets the name for browsing.
        /// </summary>
        public string SHGDN_FORADDRESSBAR => GetDisplayNameOf(flags: SHGDNF.SHGDN_FORADDRESSBAR, throwOnError: false);

        /// <summary>
        /// Gets the name for editing.
        /// </summary>
        public string SHGDN_FOREDITING => GetDisplayNameOf(flags: SHGDNF.SHGDN_FOREDITING, throwOnError: false);

        /// <summary>
        /// Gets the name for parsing.
        /// </summary>
        public string SHGDN_FORPARSING => GetDisplayNameOf(flags: SHGDNF.SHGDN_FORPARSING, throwOnError: false);
        
        /// <summary>
        /// Gets this node display name.
        /// </summary>
        public override string ToString() => SHGDN_NORMAL;

        /// <summary>
        /// Gets the underlying shell item for the folder.
        /// </summary>
        public Item Item => _item.Value;

        /// <summary>
        /// Gets this node parent.
        /// </summary>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>This node parent, or <c>null</c>.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public CoreShellFolder GetParent(bool throwOnError = true) => GetParent(withLast: false, throwOnError)?.Item1;

        /// <summary>
        /// Gets this node parent.
        /// </summary>
        /// <param name="pidlLast">
        /// The pidl for the file, relative to the parent folder, which can be passed as the pidl member
        /// of a STRRET structure to retrieve the display name of the file.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>This node parent, or <c>null</c>.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public CoreShellFolder GetParent(out ShellItemIdList pidlLast, bool throwOnError = true)
        {
            // A null tuple means the bind failed or the result was not an IShellFolder; both out
            // values are then null together.
            var parent = GetParent(withLast: true, throwOnError);
            if (parent is not null)
            {
                pidlLast = parent.Item2;
                return parent.Item1;
            }

            pidlLast = null;
            return null;
        }

        /// <summary>
        /// Retrieves the parent folder's IShellFolder interface and copies the child-item ID of the specified folder;
        /// that is, the last SHITEMID of the item ID list.
        /// This function is useful if you need to parse the ID list because it bypasses the parsing code. The specified
        /// ID list can be relative, fully qualified, a PIDL, or NULL.
        /// </summary>
        private Tuple<CoreShellFolder, ShellItemIdList> GetParent(bool withLast, bool throwOnError) => IdList.WithPointer(p =>
        {
            // Only this branch allocates a slot for the child pidl; the other passes IntPtr.Zero
            // so the shell writes nothing back.
            if (withLast)
            {
                // One pointer-sized cell that receives the address of the last SHITEMID; disposing
                // it frees the cell only, not the pidl it points to.
                using var pLast = new ComMemory(IntPtr.Size);
                // When throwOnError is false a failed HRESULT falls through, parent stays null and
                // the method returns null.
                ShellN.Extensions.SHBindToParent(p, typeof(IShellFolder).GUID, out var parent, pLast.Pointer).ThrowOnError(throwOnError);
                if (parent is IShellFolder parentFolder)
                {
                    // The pointer read here points inside the absolute pidl held by IdList, so it
                    // is wrapped by FromPointer without isCoTaskMem.
                    var pparent = Marshal.ReadIntPtr(pLast.Pointer);
                    return new Tuple<CoreShellFolder, ShellItemIdList>(
                        new CoreShellFolder(parentFolder),
                        ShellItemIdList.FromPointer(pparent));
                }
            }
            else
            {
                // Same bind without the child slot, used by the Parent property where the relative
                // pidl is not needed.
                ShellN.Extensions.SHBindToParent(p, typeof(IShellFolder).GUID, out var parent, IntPtr.Zero).ThrowOnError(throwOnError);
                if (parent is IShellFolder parentFolder)
                {
                    return new Tuple<CoreShellFolder, ShellItemIdList>(new CoreShellFolder(parentFolder), null);
                }
            }

            // Reached when SHBindToParent gave back nothing usable as IShellFolder.
            return null;
        });

        /// <summary>
        /// Initializes a folder shortcut object.
        /// </summary>
        /// <param name="idList">The <see cref="IWithIdList" />.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        public void Initialize(IWithIdList idList, bool throwOnError = true) => idList.WithPointer(p => Initialize(p, throwOnError));

        /// <summary>
        /// Initializes a folder shortcut object.
        /// </summary>
        /// <param name="pidl">The address of the fully-qualified pointer (that is, relative to the namespace root) to
        /// an item identifier list object that identifies the folder to be created.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        public void Initialize(IntPtr pidl, bool throwOnError = true) =>
            (throwOnError ? (IPersistFolder)_folder : _folder as IPersistFolder)?
            .Initialize(pidl)
            .ThrowOnError(throwOnError);

        /// <summary>
        /// Requests a pointer to an object's interface from the Shell folder object.
        /// </summary>
        /// <typeparam name="T">The type of the interface.</typeparam>
        /// <param name="idList">The <see cref="IWithIdList" />.</param>
        /// <param name="context">An optional pointer to a bind context used to pass parameters as inputs and outputs.
        /// Basically, a bind context is the OLE implementation of a Persistent Moniker (note order of parameters).</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <typeparamref name="T" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public T BindToObject<T>(IWithIdList idList, IBindCtx context = null, bool throwOnError = true)
            where T : class => idList.WithPointer(p => BindToObject<T>(p, context, throwOnError));

        /// <summary>
        /// Requests a pointer to an object's interface from the Shell folder object.
        /// </summary>
        /// <typeparam name="T">The type of the interface.</typeparam>
        /// <param name="pidl">The pointer to an ITEMIDLIST structure (PIDL) that identifies the subfolder.
        /// This PIDL must be a child PIDL, relative to the folder, and should consist of a single SHITEMID structure.
        /// For child PIDLs that identify distant descendants, the PIDL must, in the microprocessor's byte order, begin
        /// with an USHORT that contains the length in bytes of the in-memory image of the PIDL.
        /// This length count includes the two bytes of the length count itself, any PIDLs, and the NULL that follows
        /// after the last PIDL.</param>
        /// <param name="context">An optional pointer to a bind context used to pass parameters as inputs and outputs.
        /// Basically, a bind context is the OLE implementation of a Persistent Moniker (note order of parameters).</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <typeparamref name="T" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public T BindToObject<T>(IntPtr pidl, IBindCtx context = null, bool throwOnError = true)
            where T : class
        {
            // In throwing mode the cast raises InvalidCastException if the returned object does
            // not implement T; otherwise `as` gives null.
            _folder.BindToObject(pidl, context, typeof(T).GUID, out object interfacePointer).ThrowOnError(throwOnError);
            return throwOnError ? (T)interfacePointer : interfacePointer as T;
        }

        /// <summary>
        /// Requests a pointer to an object's interface from the Shell folder object.
        /// </summary>
        /// <param name="idList">The <see cref="IWithIdList" />.</param>
        /// <param name="iid">The GUID of the interface.</param>
        /// <param name="context">An optional pointer to a bind context used to pass parameters as inputs and outputs.
        /// Basically, a bind context is the OLE implementation of a Persistent Moniker (note order of parameters).</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <paramref name="iid" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public object BindToObject(IWithIdList idList, Guid iid, IBindCtx context = null, bool throwOnError = true) =>
            idList.WithPointer(p => BindToObject(p, iid, context, throwOnError));

        /// <summary>
        /// Requests a pointer to an object's interface from the Shell folder object.
        /// </summary>
        /// <param name="pidl">The pointer to an ITEMIDLIST structure (PIDL) that identifies the subfolder.
        /// This PIDL must be a child PIDL, relative to the folder, and should consist of a single SHITEMID structure.
        /// For child PIDLs that identify distant descendants, the PIDL must, in the microprocessor's byte order, begin
        /// with an USHORT that contains the length in bytes of the in-memory image of the PIDL.
        /// This length count includes the two bytes of the length count itself, any PIDLs, and the NULL that follows
        /// after the last PIDL.</param>
        /// <param name="iid">The GUID of the interface.</param>
        /// <param name="context">An optional pointer to a bind context used to pass parameters as inputs and outputs.
        /// Basically, a bind context is the OLE implementation of a Persistent Moniker (note order of parameters).</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <paramref name="iid" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public object BindToObject(IntPtr pidl, Guid iid, IBindCtx context = null, bool throwOnError = true)
        {
            // Returns the raw interface object unchecked; on a swallowed error it is whatever the
            // call left in the out value, typically null.
            _folder.BindToObject(pidl, context, iid, out object interfacePointer).ThrowOnError(throwOnError);
            return interfacePointer;
        }

        /// <summary>
        /// Gets a pointer to the storage interface for the object specified as a parameter.
        /// </summary>
        /// <typeparam name="T">The type of the interface.</typeparam>
        /// <param name="idList">The <see cref="IWithIdList" />.</param>
        /// <param name="context">An optional pointer to a bind context used to pass parameters as inputs and outputs.
        /// Basically, a bind context is the OLE implementation of a Persistent Moniker (note order of parameters).</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <typeparamref name="T" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public T BindToStorage<T>(IWithIdList idList, IBindCtx context = null, bool throwOnError = true)
            where T : class => idList.WithPointer(p => BindToStorage<T>(p, context, throwOnError));

        /// <summary>
        /// Gets a pointer to the storage interface for the object specified as a parameter.
        /// </summary>
        /// <typeparam name="T">The type of the interface.</typeparam>
        /// <param name="pidl">The pointer to an ITEMIDLIST structure (PIDL) that identifies the subfolder.
        /// This PIDL must be a child PIDL, relative to the folder, and should consist of a single SHITEMID structure.
        /// For child PIDLs that identify distant descendants, the PIDL must, in the microprocessor's byte order, begin
        /// with an USHORT that contains the length in bytes of the in-memory image of the PIDL.
        /// This length count includes the two bytes of the length count itself, any PIDLs, and the NULL that follows
        /// after the last PIDL.</param>
        /// <param name="context">An optional pointer to a bind context used to pass parameters as inputs and outputs.
        /// Basically, a bind context is the OLE implementation of a Persistent Moniker (note order of parameters).</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <typeparamref name="T" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public T BindToStorage<T>(IntPtr pidl, IBindCtx context = null, bool throwOnError = true)
            where T : class
        {
            // Same cast rule as BindToObject: strict cast when throwing, `as` when not.
            _folder.BindToStorage(pidl, context, typeof(T).GUID, out object interfacePointer).ThrowOnError(throwOnError);
            return throwOnError ? (T)interfacePointer : interfacePointer as T;
        }

        /// <summary>
        /// Gets a pointer to the storage interface for the object specified as a parameter.
        /// </summary>
        /// <param name="idList">The <see cref="IWithIdList" />.</param>
        /// <param name="iid">The GUID of the interface.</param>
        /// <param name="context">An optional pointer to a bind context used to pass parameters as inputs and outputs.
        /// Basically, a bind context is the OLE implementation of a Persistent Moniker (note order of parameters).</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <paramref name="iid" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public object BindToStorage(IWithIdList idList, Guid iid, IBindCtx context = null, bool throwOnError = true) =>
            idList.WithPointer(p => BindToStorage(p, iid, context, throwOnError));

        /// <summary>
        /// Gets a pointer to the storage interface for the object specified as a parameter.
        /// </summary>
        /// <param name="pidl">The pointer to an ITEMIDLIST structure (PIDL) that identifies the subfolder.
        /// This PIDL must be a child PIDL, relative to the folder, and should consist of a single SHITEMID structure.
        /// For child PIDLs that identify distant descendants, the PIDL must, in the microprocessor's byte order, begin
        /// with an USHORT that contains the length in bytes of the in-memory image of the PIDL.
        /// This length count includes the two bytes of the length count itself, any PIDLs, and the NULL that follows
        /// after the last PIDL.</param>
        /// <param name="iid">The GUID of the interface.</param>
        /// <param name="context">An optional pointer to a bind context used to pass parameters as inputs and outputs.
        /// Basically, a bind context is the OLE implementation of a Persistent Moniker (note order of parameters).</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <paramref name="iid" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public object BindToStorage(IntPtr pidl, Guid iid, IBindCtx context = null, bool throwOnError = true)
        {
            _folder.BindToStorage(pidl, context, iid, out object interfacePointer).ThrowOnError(throwOnError);
            return interfacePointer;
        }

        /// <summary>
        /// Requests a pointer to an object's view.
        /// </summary>
        /// <typeparam name="T">The type of the interface.</typeparam>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <typeparamref name="T" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public T CreateViewObject<T>(bool throwOnError = true)
            where T : class => CreateViewObject<T>(IntPtr.Zero, throwOnError);

        /// <summary>
        /// Requests a pointer to an object's view.
        /// </summary>
        /// <typeparam name="T">The type of the interface.</typeparam>
        /// <param name="hwnd">A window handle.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <typeparamref name="T" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public T CreateViewObject<T>(IntPtr hwnd, bool throwOnError = true)
            where T : class
        {
            // Without a window handle, CreateViewObject is called with IntPtr.Zero, so any UI the
            // view shows has no owner.
            _folder.CreateViewObject(hwnd, typeof(T).GUID, out object interfacePointer).ThrowOnError(throwOnError);
            return throwOnError ? (T)interfacePointer : interfacePointer as T;
        }

        /// <summary>
        /// Requests a pointer to an object's view.
        /// </summary>
        /// <param name="iid">The GUID of the interface.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <paramref name="iid" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public object CreateViewObject(Guid iid, bool throwOnError = true) => CreateViewObject(IntPtr.Zero, iid, throwOnError);

        /// <summary>
        /// Requests a pointer to an object's view.
        /// </summary>
        /// <param name="hwnd">A window handle.</param>
        /// <param name="iid">The GUID of the interface.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <paramref name="iid" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public object CreateViewObject(IntPtr hwnd, Guid iid, bool throwOnError = true)
        {
            _folder.CreateViewObject(hwnd, iid, out object interfacePointer).ThrowOnError(throwOnError);
            return interfacePointer;
        }

        /// <summary>
        /// Gets a pointer to one or more of the objects in a folder.
        /// </summary>
        /// <typeparam name="T">The type of the interface.</typeparam>
        /// <param name="idLists">A collection of <see cref="IWithIdList" />, which can contain multiple items.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <typeparamref name="T" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public T GetUIObjectOf<T>(IEnumerable<IWithIdList> idLists, bool throwOnError = true)
            where T : class => GetUIObjectOf<T>(IntPtr.Zero, idLists, throwOnError);

        /// <summary>
        /// Gets a pointer to one or more of the objects in a folder.
        /// </summary>
        /// <typeparam name="T">The type of the interface.</typeparam>
        /// <param name="hwnd">A window handle.</param>
        /// <param name="idLists">A collection of <see cref="IWithIdList" />, which can contain multiple items.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <typeparamref name="T" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public T GetUIObjectOf<T>(IntPtr hwnd, IEnumerable<IWithIdList> idLists, bool throwOnError = true)
            where T : class => idLists.WithPointers(ptrs => GetUIObjectOf<T>(hwnd, ptrs, throwOnError));

        /// <summary>
        /// Gets a pointer to one or more of the objects in a folder.
        /// </summary>
        /// <typeparam name="T">The type of the interface.</typeparam>
        /// <param name="pidls">The pointers to IDLIST structures IDLISTs identifying the objects to use. The objects
        /// must all be children of the folder.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <typeparamref name="T" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public T GetUIObjectOf<T>(IEnumerable<IntPtr> pidls, bool throwOnError = true)
            where T : class => GetUIObjectOf<T>(IntPtr.Zero, pidls, throwOnError);

        /// <summary>
        /// Gets a pointer to one or more of the objects in a folder.
        /// </summary>
        /// <typeparam name="T">The type of the interface.</typeparam>
        /// <param name="hwnd">A window handle.</param>
        /// <param name="pidls">The pointers to IDLIST structures IDLISTs identifying the objects to use. The objects
        /// must all be children of the folder.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <typeparamref name="T" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public T GetUIObjectOf<T>(IntPtr hwnd, IEnumerable<IntPtr> pidls, bool throwOnError = true)
            where T : class
        {
            // A null sequence is passed as a zero count with a null array rather than throwing.
            var pidlArray = pidls?.ToArray();
            // The reserved rgfReserved argument is always IntPtr.Zero.
            _folder.GetUIObjectOf(hwnd, pidlArray?.Length ?? 0, pidlArray, typeof(T).GUID, IntPtr.Zero, out object interfacePointer).ThrowOnError(throwOnError);
            return throwOnError ? (T)interfacePointer : interfacePointer as T;
        }

        /// <summary>
        /// Gets a pointer to one or more of the objects in a folder.
        /// </summary>
        /// <param name="idLists">A collection of <see cref="IWithIdList" />, which can contain multiple items.</param>
        /// <param name="iid">The GUID of the interface.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <paramref name="iid" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public object GetUIObjectOf(IEnumerable<IWithIdList> idLists, Guid iid, bool throwOnError = true) =>
            GetUIObjectOf(IntPtr.Zero, idLists, iid, throwOnError);

        /// <summary>
        /// Gets a pointer to one or more of the objects in a folder.
        /// </summary>
        /// <param name="hwnd">A window handle.</param>
        /// <param name="idLists">A collection of <see cref="IWithIdList" />, which can contain multiple items.</param>
        /// <param name="iid">The GUID of the interface.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <paramref name="iid" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public object GetUIObjectOf(IntPtr hwnd, IEnumerable<IWithIdList> idLists, Guid iid, bool throwOnError = true) =>
            idLists.WithPointers(ptrs => GetUIObjectOf(hwnd, ptrs, iid, throwOnError));

        /// <summary>
        /// Gets a pointer to one or more of the objects in a folder.
        /// </summary>
        /// <param name="pidls">The pointers to IDLIST structures IDLISTs identifying the objects to use. The objects
        /// must all be children of the folder.</param>
        /// <param name="iid">The GUID of the interface.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <paramref name="iid" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public object GetUIObjectOf(IEnumerable<IntPtr> pidls, Guid iid, bool throwOnError = true) =>
            GetUIObjectOf(IntPtr.Zero, pidls, iid, throwOnError);

        /// <summary>
        /// Gets a pointer to one or more of the objects in a folder.
        /// </summary>
        /// <param name="hwnd">A window handle.</param>
        /// <param name="pidls">The pointers to IDLIST structures IDLISTs identifying the objects to use. The objects
        /// must all be children of the folder.</param>
        /// <param name="iid">The GUID of the interface.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The object corresponding to <paramref name="iid" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public object GetUIObjectOf(IntPtr hwnd, IEnumerable<IntPtr> pidls, Guid iid, bool throwOnError = true)
        {
            // Materialised once so the count and the array handed to COM always match.
            var pidlArray = pidls?.ToArray();
            _folder.GetUIObjectOf(hwnd, pidlArray?.Length ?? 0, pidlArray, iid, IntPtr.Zero, out object interfacePointer).ThrowOnError(throwOnError);
            return interfacePointer;
        }
        
        /// <summary>
        /// Translates a file object's or folder's display name into an pidl.
        /// In parsing the display name, IShellFolder::ParseDisplayName translates only the objects in the file system
        /// name space.To get pidls for non-file name space values, use the desktop's IShellFolder::ParseDisplayName
        /// member to bind to the folder that parses the display name.
        /// </summary>
        /// <param name="displayName">A file to parse.</param>
        /// <param name="context">An optional bind context that controls the parsing operation.
        /// We recommend that you set this parameter to NULL unless you are implementing a Shell Namespace Extension.
        /// For more information, see Creating Name Space Extensions.
        /// This is the IBindCtx controlling the binding operation per MSDN.</param>
        /// <param name="attributesMask">A combination of flags from SFGAOF that specifies the attributes to query.
        /// This value can be Zero. This parameter is updated with the requested file attributes on return.
        /// Pass SFGAO_HASSUBFOLDER to determine if there are folders beneath this folder.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>
        /// If <paramref name="throwOnError" /> is <c>false</c> and an error occurred, returns <c>null</c>; otherwise
        /// a triplet made of:
        /// <list type="bullet">
        /// <item>The number of characters eaten during the parsing of the display name.</item>
        /// <item>The pidl found.</item>
        /// <item>The requested file attributes. This attribute array contains information about other file attributes
        /// that might be requested.</item>
        /// </list>
        /// </returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public Tuple<int, ShellItemIdList, SFGAO> ParseDisplayName(string displayName, IBindCtx context = null, SFGAO attributesMask = SFGAO.SFGAO_NONE, bool throwOnError = true) =>
            ParseDisplayName(IntPtr.Zero, displayName, context, attributesMask, throwOnError);

        /// <summary>
        /// Translates a file object's or folder's display name into an pidl.
        /// In parsing the display name, IShellFolder::ParseDisplayName translates only the objects in the file system
        /// name space.To get pidls for non-file name space values, use the desktop's IShellFolder::ParseDisplayName
        /// member to bind to the folder that parses the display name.
        /// </summary>
        /// <param name="hwnd">A window handle that will be used to display any dialog boxes that might be necessary
        /// during parsing; for example, the dialog box that is displayed by the data source object when it must request
        /// connection information from a user.In rare cases, the operation can be canceled by the user through a
        /// dialog box displayed in this manner. For more information, see Programming Tasks.
        /// This value can be NULL if no user interface is required.</param>
        /// <param name="displayName">A file to parse.</param>
        /// <param name="context">An optional bind context that controls the parsing operation.
        /// We recommend that you set this parameter to NULL unless you are implementing a Shell Namespace Extension.
        /// For more information, see Creating Name Space Extensions.
        /// This is the IBindCtx controlling the binding operation per MSDN.</param>
        /// <param name="attributesMask">A combination of flags from SFGAOF that specifies the attributes to query.
        /// This value can be Zero. This parameter is updated with the requested file attributes on return.
        /// Pass SFGAO_HASSUBFOLDER to determine if there are folders beneath this folder.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>
        /// If <paramref name="throwOnError" /> is <c>false</c> and an error occurred, returns <c>null</c>; otherwise
        /// a triplet made of:
        /// <list type="bullet">
        /// <item>The number of characters eaten during the parsing of the display name.</item>
        /// <item>The pidl found.</item>
        /// <item>The requested file attributes. This attribute array contains information about other file attributes
        /// that might be requested.</item>
        /// </list>
        /// </returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public Tuple<int, ShellItemIdList, SFGAO> ParseDisplayName(
            IntPtr hwnd, string displayName, IBindCtx context = null,
            SFGAO attributesMask = SFGAO.SFGAO_NONE, bool throwOnError = true)
        {
            // Checked before any COM call because the interop passes the string straight through
            // to ParseDisplayName.
            if (displayName is null)
            {
                throw new ArgumentNullException(nameof(displayName));
            }

            // With no mask the attribute pointer is IntPtr.Zero, so no attribute query is made and
            // SFGAO_NONE is returned.
            if (attributesMask == SFGAO.SFGAO_NONE)
            {
                // On success the pidl is task-allocated by the shell, so ownership passes to the
                // ShellItemIdList created below.
                var hr = _folder.ParseDisplayName(hwnd, context, displayName, out var numberOfCharsEaten, out IntPtr pidl, IntPtr.Zero);
                hr.ThrowOnError(throwOnError);
                // Fixed at SFGAO_NONE because no attribute buffer was passed in this branch.
                var outAttributes = SFGAO.SFGAO_NONE;
                // Only reached when throwOnError is false and the HRESULT failed.
                if (hr.IsError)
                {
                    return null;
                }

                return new Tuple<int, ShellItemIdList, SFGAO>(
                    numberOfCharsEaten,
                    ShellItemIdList.FromPointer(pidl, freePidl: true),
                    outAttributes);
            }
            else
            {
                // Four bytes holding the in/out ULONG mask; the shell overwrites it with the
                // attributes that apply.
                using (var pAttributes = new ComMemory(4))
                {
                    // The mask must be written before the call because ParseDisplayName reads it
                    // as input.
                    Marshal.WriteInt32(pAttributes.Pointer, (int)attributesMask);
                    var hr = _folder.ParseDisplayName(hwnd, context, displayName, out var numberOfCharsEaten, out IntPtr pidl, pAttributes.Pointer);
                    hr.ThrowOnError(throwOnError);
                    // Read before the error check, but this value is dropped when the HRESULT is
                    // an error.
                    var outAttributes = (SFGAO)Marshal.ReadInt32(pAttributes.Pointer);
                    if (hr.IsError)
                    {
                        return null;
                    }

                    return new Tuple<int, ShellItemIdList, SFGAO>(
                        numberOfCharsEaten,
                        ShellItemIdList.FromPointer(pidl, freePidl: true),
                        outAttributes);
                }
            }
        }
        
        /// <summary>
        /// Enumerates the objects in a folder.
        /// </summary>
        /// <param name="flags">A combination of flags from <see cref="SHCONTF" /> that indicate which items to include in
        /// the enumeration.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The list of <see cref="ShellItemIdList" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public IEnumerable<ShellItemIdList> EnumObjects(SHCONTF flags = SHCONTF.SHCONTF_FOLDERS | SHCONTF.SHCONTF_NONFOLDERS, bool throwOnError = true) =>
            EnumObjects(IntPtr.Zero, flags, throwOnError);

        /// <summary>
        /// Enumerates the objects in a folder.
        /// </summary>
        /// <param name="hwnd">A window handle.</param>
        /// <param name="flags">A combination of flags from <see cref="SHCONTF" /> that indicate which items to include in
        /// the enumeration.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The list of <see cref="ShellItemIdList" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public IEnumerable<ShellItemIdList> EnumObjects(IntPtr hwnd, SHCONTF flags = SHCONTF.SHCONTF_FOLDERS | SHCONTF.SHCONTF_NONFOLDERS, bool throwOnError = true)
            => EnumObjectsPidls(hwnd, flags, throwOnError).Select(p => ShellItemIdList.FromPointer(p, freePidl: true));

        /// <summary>
        /// Enumerates the objects in a folder.
        /// </summary>
        /// <param name="flags">A combination of flags from <see cref="SHCONTF" /> that indicate which items to include in
        /// the enumeration.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The list of pidls.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public IEnumerable<IntPtr> EnumObjectsPidls(SHCONTF flags = SHCONTF.SHCONTF_FOLDERS | SHCONTF.SHCONTF_NONFOLDERS,
            bool throwOnError = true) =>
            EnumObjectsPidls(IntPtr.Zero, flags, throwOnError);

        /// <summary>
        /// Enumerates the objects in a folder.
        /// </summary>
        /// <param name="hwnd">A window handle.</param>
        /// <param name="flags">A combination of flags from <see cref="SHCONTF" /> that indicate which items to include in
        /// the enumeration.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The list of pidls.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public IEnumerable<IntPtr> EnumObjectsPidls(
            IntPtr hwnd, SHCONTF flags = SHCONTF.SHCONTF_FOLDERS | SHCONTF.SHCONTF_NONFOLDERS, bool throwOnError = true)
        {
            // A folder may return S_FALSE with a null enumerator when it has nothing to list,
            // which ends enumeration with no items.
            _folder.EnumObjects(hwnd, flags, out IEnumIDList enumerator).ThrowOnError(throwOnError);
            if (enumerator is null)
            {
                yield break;
            }

            // Items are fetched one at a time and lazily, so the COM call runs only as the caller
            // iterates.
            for ( ; ; )
            {
                // A fresh array per step, so each yielded pointer is independent of later Next
                // calls.
                var pidls = new IntPtr[1];
                var hr = enumerator.Next(1, pidls, IntPtr.Zero);
                // With throwOnError false, a failing HRESULT ends the enumeration like S_FALSE
                // does.
                hr.ThrowOnError(throwOnError);
                // S_FALSE marks the end of the list.
                if (hr.IsFalse || hr.IsError)
                {
                    yield break;
                }

                // Raw child pidls; through this overload the caller owns them and must free them
                // with the task allocator.
                yield return pidls[0];
            }
        }

        /// <summary>
        /// Retrieves the display name for the specified file object or subfolder.
        /// </summary>
        /// <param name="idList">The pointer to an ITEMIDLIST structure (PIDL) that uniquely identifies the folder
        /// relative to it's parent folder. This can include only one SHITEMID structure and the terminating NULL.
        /// If this value is zero, return the display name of the folder implementing this interface.
        /// If the PIDL identifies a subfolder, return the display name of the subfolder relative to its parent folder.
        /// If the PIDL contains more than one SHITEMID, return the display name of the item identified by the last
        /// SHITEMID in the chain.</param>
        /// <param name="flags">A combination of flags from <see cref="SHGDNF" /> that indicate the requested return
        /// value.Only one of each type is allowed.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The display name for the specified file object or subfolder.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public string GetDisplayNameOf(IWithIdList idList = null, SHGDNF flags = SHGDNF.SHGDN_NORMAL, bool throwOnError = true) =>
            idList.WithPointer(p => GetDisplayNameOf(p, flags, throwOnError));

        /// <summary>
        /// Retrieves the display name for the specified file object or subfolder.
        /// </summary>
        /// <param name="pidl">The pointer to an ITEMIDLIST structure (PIDL) that uniquely identifies the folder
        /// relative to it's parent folder. This can include only one SHITEMID structure and the terminating NULL.
        /// If this value is zero, return the display name of the folder implementing this interface.
        /// If the PIDL identifies a subfolder, return the display name of the subfolder relative to its parent folder.
        /// If the PIDL contains more than one SHITEMID, return the display name of the item identified by the last
        /// SHITEMID in the chain.</param>
        /// <param name="flags">A combination of flags from <see cref="SHGDNF" /> that indicate the requested return
        /// value.Only one of each type is allowed.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The display name for the specified file object or subfolder.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public string GetDisplayNameOf(IntPtr pidl, SHGDNF flags = SHGDNF.SHGDN_NORMAL, bool throwOnError = true)
        {
            // A zero pidl means "this folder", so the name is asked of the parent using this
            // folder's last SHITEMID.
            if (pidl == IntPtr.Zero)
            {
                var parent = GetParent(out var pidlLast, throwOnError);
                // The desktop root has no parent, so its name cannot be resolved this way and null
                // is returned.
                if (parent is null || pidlLast is null)
                {
                    return null;
                }

                // Cast to IWithIdList picks the overload that pins pidlLast while the parent reads
                // it.
                return parent.GetDisplayNameOf((IWithIdList)pidlLast, flags, throwOnError);
            }
            else if (IntPtr.Size == 8)
            {
                // STRRET is sized per process bitness because it holds a pointer in a union; 8
                // bytes means a 64-bit layout.
                using var strRet = new ComMemory(new STRRET_64());
                _folder.GetDisplayNameOf(pidl, flags, strRet.Pointer).ThrowOnError(throwOnError);
                // StrRetToBSTR reads the STRRET filled in by the folder and frees any string it
                // owned, giving a managed string.
                ShellN.Extensions.StrRetToBSTR(strRet.Pointer, IntPtr.Zero, out var displayName).ThrowOnError(throwOnError);
                return displayName;
            }
            else
            {
                using var strRet = new ComMemory(new STRRET_32());
                _folder.GetDisplayNameOf(pidl, flags, strRet.Pointer).ThrowOnError(throwOnError);
                ShellN.Extensions.StrRetToBSTR(strRet.Pointer, IntPtr.Zero, out var displayName).ThrowOnError(throwOnError);
                return displayName;
            }
        }

        /// <summary>
        /// Gets the attributes of one or more file objects or subfolders.
        /// </summary>
        /// <param name="idList">Either null to return the attributes of the item implementing this interface,
        /// or the pidl of a child object. If there is a child object, it must consist of only one SHITEMID structure
        /// and the terminating NULL.</param>
        /// <param name="attributes">A combination of flags to be evaluated. On return, those attributes that are true
        /// for the object and that are in the set originally specified are set.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The attributes for the object.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public SFGAO GetAttributesOf(IWithIdList idList, SFGAO attributes = SFGAO.SFGAO_NONE, bool throwOnError = true) =>
            idList.WithPointer(p => GetAttributesOf(p, attributes, throwOnError));

        /// <summary>
        /// Gets the attributes of one or more file objects or subfolders.
        /// </summary>
        /// <param name="pidl">Either null to return the attributes of the item implementing this interface,
        /// or the pidl of a child object. If there is a child object, it must consist of only one SHITEMID structure
        /// and the terminating NULL.</param>
        /// <param name="attributes">A combination of flags to be evaluated. On return, those attributes that are true
        /// for the object and that are in the set originally specified are set.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The attributes for the object.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public SFGAO GetAttributesOf(IntPtr pidl, SFGAO attributes = SFGAO.SFGAO_NONE, bool throwOnError = true) =>
           GetAttributesOf(new[] { pidl }, attributes, throwOnError);

        /// <summary>
        /// Gets the attributes of one or more file objects or subfolders.
        /// </summary>
        /// <param name="idLists">A collection of <see cref="IWithIdList" />, which can contain multiple items.</param>
        /// <param name="attributes">A combination of flags to be evaluated. On return, those attributes that are true
        /// for the object and that are in the set originally specified are set.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The attributes for the object.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public SFGAO GetAttributesOf(IEnumerable<IWithIdList> idLists, SFGAO attributes = SFGAO.SFGAO_NONE, bool throwOnError = true) =>
            idLists.WithPointers(ptrs => GetAttributesOf(ptrs, attributes, throwOnError));

        /// <summary>
        /// Gets the attributes of one or more file objects or subfolders.
        /// </summary>
        /// <param name="pidls">The pointers to IDLIST structures IDLISTs identifying the objects to use. The objects
        /// must all be children of the folder.</param>
        /// <param name="attributes">A combination of flags to be evaluated. On return, those attributes that are true
        /// for the object and that are in the set originally specified are set.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The attributes for the object.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public SFGAO GetAttributesOf(IEnumerable<IntPtr> pidls, SFGAO attributes = SFGAO.SFGAO_NONE, bool throwOnError = true)
        {
            // A null or empty set returns SFGAO_NONE without calling the folder, so the requested
            // mask is not echoed back.
            if (pidls is null)
            {
                return SFGAO.SFGAO_NONE;
            }

            var pidlArray = pidls.ToArray();
            if (pidlArray.Length == 0)
            {
                return SFGAO.SFGAO_NONE;
            }
            
            // The mask goes in by ref; the folder clears the bits that are not true for every item
            // in the set.
            _folder
                .GetAttributesOf(pidlArray.Length, pidlArray, ref attributes)
                .ThrowOnError(throwOnError);

            // With throwOnError false and a failed call, this returns whatever mask the call left,
            // which may still hold the input bits.
            return attributes;
        }

        /// <summary>
        /// Determines the relative order of two file objects or folders, given their item identifier lists.
        /// </summary>
        /// <param name="lParam">
        /// The sorting criteria that determines how to compare the two elements. You can use this parameter to define
        /// the sort order, as demonstrated in the code sample: Using IShellFolder::CompareIDs with Column Headers.
        /// In that sample, the folder's implementation of IShellFolder::CompareIDs uses the lower 16 bits of lParam
        /// to identify the column containing items to compare. (All of the code examples for the IShellFolder::CompareIDs
        /// method use the lower 16 bits of lParam to identify the column to compare.) </param>
        /// <param name="pidl1">The pointer to an item identifier list that identifies the first item.</param>
        /// <param name="pidl2">The pointer to an item identifier list that identifies the second item.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>
        /// If the method succeeds, the return value is zero if the two items are the same, a negative number if the
        /// first item should precede the second (pidl1 &lt; pidl2), or a positive number if the first item should
        /// follow the second (pidl1 &gt; pidl2). Otherwise, the error code is returned.
        /// </returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public int CompareIds(long lParam, IntPtr pidl1, IntPtr pidl2, bool throwOnError = true)
            => _folder.CompareIDs((nint)lParam, pidl1, pidl2).ThrowOnError(throwOnError);

        /// <summary>
        /// Determines the relative order of two file objects or folders, given their item identifier lists.
        /// </summary>
        /// <param name="lParam">
        /// The sorting criteria that determines how to compare the two elements. You can use this parameter to define
        /// the sort order, as demonstrated in the code sample: Using IShellFolder::CompareIDs with Column Headers.
        /// In that sample, the folder's implementation of IShellFolder::CompareIDs uses the lower 16 bits of lParam
        /// to identify the column containing items to compare. (All of the code examples for the IShellFolder::CompareIDs
        /// method use the lower 16 bits of lParam to identify the column to compare.) </param>
        /// <param name="idList1">The first <see cref="IWithIdList" />.</param>
        /// <param name="idList2">The second <see cref="IWithIdList" />.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>
        /// If the method succeeds, the return value is zero if the two items are the same, a negative number if the
        /// first item should precede the second (pidl1 &lt; pidl2), or a positive number if the first item should
        /// follow the second (pidl1 &gt; pidl2). Otherwise, the error code is returned.
        /// </returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public int CompareIds(long lParam, IWithIdList idList1, IWithIdList idList2, bool throwOnError = true)
            => idList1.WithPointer(p1
                => idList2.WithPointer(p2
                    => _folder.CompareIDs((nint)lParam, p1, p2).ThrowOnError(throwOnError)));

        /// <summary>
        /// Sets the display name of a file object or subfolder, changing the item identifier in the process.
        /// </summary>
        /// <param name="pidl">
        /// The pointer to an ITEMIDLIST structure that uniquely identifies the file object or subfolder relatively to its
        /// parent folder. This ITEMIDLIST can include only one SHITEMID structure, the last item in the item identifier list.
        /// The specified item will become invalid during this operation. If successful, you can use the returned windows ID
        /// (PIDL) to retrieve the object item.
        /// </param>
        /// <param name="name">A pointer to a null-terminated string that specifies the new display name.</param>
        /// <param name="flags">
        /// A combination of values from SHGDNF that indicates how the name is to be set. Only one value from the
        /// SHGDN_NORMAL group can be applied at any time. SHGDN_FORPARSING cannot be used with this method.
        /// </param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The ITEMIDLIST of the renamed item. You are responsible for freeing this memory using the task allocator.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public ShellItemIdList SetNameOf(IntPtr pidl, string name, SHGDNF flags = SHGDNF.SHGDN_NORMAL, bool throwOnError = true) =>
            SetNameOf(IntPtr.Zero, pidl, name, flags, throwOnError);

        /// <summary>
        /// Sets the display name of a file object or subfolder, changing the item identifier in the process.
        /// </summary>
        /// <param name="hwnd">The handle to the owner window of any message boxes that are displayed.</param>
        /// <param name="pidl">
        /// The pointer to an ITEMIDLIST structure that uniquely identifies the file object or subfolder relatively to its
        /// parent folder. This ITEMIDLIST can include only one SHITEMID structure, the last item in the item identifier list.
        /// The specified item will become invalid during this operation. If successful, you can use the returned windows ID
        /// (PIDL) to retrieve the object item.
        /// </param>
        /// <param name="name">A pointer to a null-terminated string that specifies the new display name.</param>
        /// <param name="flags">
        /// A combination of values from SHGDNF that indicates how the name is to be set. Only one value from the
        /// SHGDN_NORMAL group can be applied at any time. SHGDN_FORPARSING cannot be used with this method.
        /// </param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The ITEMIDLIST of the renamed item. You are responsible for freeing this memory using the task allocator.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public ShellItemIdList SetNameOf(IntPtr hwnd, IntPtr pidl, string name, SHGDNF flags = SHGDNF.SHGDN_NORMAL, bool throwOnError = true)
        {
            // The old pidl is no longer valid after a successful rename; the new one is
            // task-allocated and owned by the returned list.
            _folder.SetNameOf(hwnd, pidl, name, flags, out IntPtr pidlOut).ThrowOnError(throwOnError);
            return ShellItemIdList.FromPointer(pidlOut, freePidl: true);
        }

        /// <summary>
        /// Sets the display name of a file object or subfolder, changing the item identifier in the process.
        /// </summary>
        /// <param name="idList">The <see cref="IWithIdList" />.</param>
        /// <param name="name">A pointer to a null-terminated string that specifies the new display name.</param>
        /// <param name="flags">
        /// A combination of values from SHGDNF that indicates how the name is to be set. Only one value from the
        /// SHGDN_NORMAL group can be applied at any time. SHGDN_FORPARSING cannot be used with this method.
        /// </param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The ITEMIDLIST of the renamed item. You are responsible for freeing this memory using the task allocator.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public ShellItemIdList SetNameOf(IWithIdList idList, string name, SHGDNF flags = SHGDNF.SHGDN_NORMAL, bool throwOnError = true)
            => SetNameOf(IntPtr.Zero, idList, name, flags, throwOnError);

        /// <summary>
        /// Sets the display name of a file object or subfolder, changing the item identifier in the process.
        /// </summary>
        /// <param name="hwnd">The handle to the owner window of any message boxes that are displayed.</param>
        /// <param name="idList">The <see cref="IWithIdList" />.</param>
        /// <param name="name">A pointer to a null-terminated string that specifies the new display name.</param>
        /// <param name="flags">
        /// A combination of values from SHGDNF that indicates how the name is to be set. Only one value from the
        /// SHGDN_NORMAL group can be applied at any time. SHGDN_FORPARSING cannot be used with this method.
        /// </param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The pidl of the renamed item. You are responsible for freeing this memory using the task allocator.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public ShellItemIdList SetNameOf(IntPtr hwnd, IWithIdList idList, string name, SHGDNF flags = SHGDNF.SHGDN_NORMAL, bool throwOnError = true) =>
            idList.WithPointer(p =>
            {
                // The pidl is pinned only for this call; pOut is a new allocation handed to the
                // returned ShellItemIdList.
                _folder.SetNameOf(hwnd, p, name, flags, out IntPtr pOut).ThrowOnError(throwOnError);
                return ShellItemIdList.FromPointer(pOut, freePidl: true);
            });

        /// <summary>
        /// Same as <see cref="Item.ExecCommand(Guid, int, object, OLECMDEXECOPT, bool)" />.
        /// </summary>
        public object ExecCommand(
            IWithIdList idList, Guid commandGroup, int commandId, object input = null,
            OLECMDEXECOPT options = OLECMDEXECOPT.OLECMDEXECOPT_DODEFAULT,
            IBindCtx bindContext = null, bool throwOnError = true)
            => idList.WithPointer(p => ExecCommand(p, commandGroup, commandId, input, options, bindContext, throwOnError));

        /// <summary>
        /// Same as <see cref="Item.ExecCommand(Guid, int, object, OLECMDEXECOPT, bool)" />.
        /// </summary>
        public object ExecCommand(
            IntPtr pidl, Guid commandGroup, int commandId, object input = null,
            OLECMDEXECOPT options = OLECMDEXECOPT.OLECMDEXECOPT_DODEFAULT,
            IBindCtx bindContext = null, bool throwOnError = true)
        {
            // With no input, Exec goes through the pointer-based interface so IntPtr.Zero can be
            // passed for pvaIn; an object input uses the shared Item helper instead.
            if (input is null)
            {
                // In non-throwing mode a failed bind or an interface mismatch gives null, and null
                // is returned.
                var target = BindToObject<IOleCommandTargetPtr>(pidl, bindContext, throwOnError);
                if (target is null)
                {
                    return null;
                }

                // A non-null placeholder for the ref VARIANT out value; Item.ExecRet converts
                // whatever the command writes into it.
                var output = new object();
                var hr = target.Exec(commandGroup, commandId, options, IntPtr.Zero, ref output);
                hr.ThrowOnError(throwOnError);
                return hr.IsError ? null : Item.ExecRet(output);
            }
            else
            {
                return Item.ExecCommand(BindToObject<IOleCommandTarget>(pidl, bindContext, throwOnError), commandGroup, commandId, input, options, throwOnError);
            }
        }

        /// <summary>
        /// Creates a <see cref="CoreShellFolder" /> from a Shell extension.
        /// </summary>
        /// <param name="clsid">The class id (CLSID).</param>
        /// <param name="context">The execution context.</param>
        /// <param name="throwOnError">Whether to throw an exception on error.</param>
        /// <returns>The <see cref="CoreShellFolder" />.</returns>
        /// <exception cref="Win32Exception"><paramref name="throwOnError" /> failed.</exception>
        public static CoreShellFolder FromClsid(Guid clsid,
            CLSCTX context = CLSCTX.CLSCTX_ALL, bool throwOnError = true)
        {
            // Asking for IShellFolder's IID up front lets the factory fail early for a CLSID that
            // is not a shell folder.
            var obj = ShellUtilities.CreateInstance(clsid, typeof(IShellFolder).GUID, context, throwOnError);
            if (obj is null)
            {
                return null;
            }

            // Throwing mode turns an unexpected type into InvalidCastException; otherwise it
            // returns null.
            var folder = throwOnError ? (IShellFolder)obj : (obj as IShellFolder);
            if (folder is null)
            {
                return null;
            }

            return new CoreShellFolder(folder);
        }

        /// <summary>
        /// Gets the folder's own absolute pidl.
        /// </summary>
        private ShellItemIdList GetIdList()
        {
            if (_folder is not IPersistFolder2 persistFolder2)
            {
                return null;
            }

            // A null pidl with success is treated like a failure, so IdList is null rather than an
            // empty list.
            if (persistFolder2.GetCurFolder(out IntPtr pidl).IsError || pidl == IntPtr.Zero)
            {
                return null;
            }

            return ShellItemIdList.FromPointer(pidl, freePidl: true);
        }
    }
}
