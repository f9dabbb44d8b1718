/*
 * Wraps a shell item as a folder by binding it once, in the constructor, to its IShellFolder
 * handler, and builds the rest on that binding: a lazy settings object and a lazy core wrapper,
 * display-name parsing, PIDL comparison and child enumeration. All instance parsing overloads end
 * in one call to IShellFolder.ParseDisplayName, and all static ones in SHParseDisplayName. The
 * ShellItemIdList overloads only wrap the raw pointer result when the call succeeds. Comparison
 * overloads pass ID lists to CompareIDs, with absolute ones going through the shared Desktop
 * folder. Enumeration binds the underlying item to an item enumerator rather than using the folder
 * interface.
 */
using ShellN;
using ValviVan.Core.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// Gets an item that allows to expose the children items.
    /// </summary>
    public sealed class Folder : Item
    {
        /// <summary>
        /// Null when the bound object does not implement IShellFolder; members that need it then
        /// throw NotSupportedException.
        /// </summary>
        private readonly IShellFolder _folder;
        /// <summary>
        /// Keeps the bound object even when the IShellFolder cast fails.
        /// </summary>
        private readonly object _netFolder;

        private readonly Lazy<FolderSettings> _settings;
        private readonly Lazy<CoreShellFolder> _coreFolder;

        internal Folder(IShellItem item) : base(item)
        {
            object folderObject;
            // Requests the IShellFolder interface; the returned object is checked with a soft cast
            // below rather than assumed to implement it.
            _item.BindToHandler(null, BHID.BHID_SFObject, typeof(IShellFolder).GUID, out folderObject);

            _folder = folderObject as IShellFolder;
            _netFolder = folderObject;
            // Built on first access only; yields null, and caches that null, when there is no
            // IShellFolder.
            _coreFolder = new Lazy<CoreShellFolder>(() =>
                {
                    if (_folder == null)
                        return null;
                    return new CoreShellFolder(_folder);
                });

            // Deferred because it needs ClassId, which makes a COM call on the folder.
            _settings = new Lazy<FolderSettings>(GetSettings);
        }

        [Browsable(false)]
        public object NativeFolderObject
        {
            // Both fields come from the same bound object, so this returns that object whether or
            // not the IShellFolder cast succeeded.
            get { return (object)_folder ?? _netFolder; }
        }

        public Guid? ClassId
        {
            get
            {
                // Null when there is no IShellFolder, because a soft cast of null is null, or when
                // the folder does not implement IPersist.
                var folderAsPersist = _folder as IPersist;
                if (folderAsPersist == null)
                    return null;
                Guid result;
                folderAsPersist.GetClassID(out result);
                return result;
            }
        }

        [ShellBrowsable(nameof(ShellBrowsableType.ObjectEditor))]
        public FolderSettings Settings => _settings.Value;

        private FolderSettings GetSettings()
        {
            var classId = ClassId;
            // A folder without a class ID has no settings; the Lazy caches the null, so this check
            // runs only once.
            if (classId == null)
                return null;
            return new FolderSettings(classId.Value);
        }

        /// <summary>
        /// Gets the shell item that represents the folder
        /// as a child of the desktop, with its absolute PIDL.
        /// </summary>
        public static Folder Desktop => _desktop.Value;

        /// <summary>
        /// Created on first use and then shared by every static comparison below.
        /// </summary>
        private static readonly Lazy<Folder> _desktop
            = new Lazy<Folder>(() => KnownFolder.Desktop.ToFolder());

        /// <summary>
        /// Gets the direct child items in this folder.
        /// </summary>
        [Browsable(false)]
        public IEnumerable<Item> Children => EnumerateChildren();

        [ShellBrowsable(nameof(ShellBrowsableType.ObjectEditor))]
        public CoreShellFolder CoreShellFolder => _coreFolder.Value;

        public int ParseDisplayName(string displayName, out ShellItemIdList relativeIdList,
            IBindCtx bindContext = null, bool throwOnError = true)
        {
            // The out parameter must be assigned, and it stays null whenever parsing returns a
            // non-zero code.
            relativeIdList = null;

            var result = ParseDisplayName(displayName,
                out IntPtr pointer, bindContext, throwOnError);

            // Reached only when throwOnError is false; the failure code is passed on unchanged and
            // no pointer is wrapped.
            if (result != 0)
                return result;
            relativeIdList = ShellItemIdList.FromPointer(pointer);
            return 0;
        }

        public int ParseDisplayName(string displayName, out IntPtr relativePidl,
            IBindCtx bindContext = null, bool throwOnError = true)
        {
            // SFGAO_NONE asks for no attributes, and the consumed-character count is discarded.
            var attributes = SFGAO.SFGAO_NONE;
            // A zero hwnd gives the parse no owner window.
            return ParseDisplayName(IntPtr.Zero, bindContext,  displayName, out _, out relativePidl, ref attributes, throwOnError);
        }

        public int ParseDisplayName(IntPtr hwnd, IBindCtx bindContext,
            string displayName, out ShellItemIdList relativeIdList,
            bool throwOnError = true)
        {
            // Stays null on failure, as in the other wrapping overloads.
            relativeIdList = null;

            var result = ParseDisplayName(hwnd, bindContext, displayName,
                out IntPtr pointer, throwOnError);

            if (result != 0)
                return result;
            relativeIdList = ShellItemIdList.FromPointer(pointer);
            return 0;
        }

        public int ParseDisplayName(IntPtr hwnd, IBindCtx bindContext,
            string displayName, out IntPtr relativePidl, bool throwOnError = true)
        {
            var attributes = SFGAO.SFGAO_NONE;
            return ParseDisplayName(hwnd, bindContext, displayName, out _,
                out relativePidl, ref attributes, throwOnError);
        }

        /// <returns>0 if succeeded; an error HRESULT otherwise</returns>
        public int ParseDisplayName(IntPtr hwnd, IBindCtx bindContext,
            string displayName, out int eaten,
            out ShellItemIdList relativeIdList, ref SFGAO attributes,
            bool throwOnError = true)
        {
            relativeIdList = null;
            var result = ParseDisplayName(hwnd, bindContext, displayName, out eaten,
                out IntPtr pointer, ref attributes, throwOnError);
            if (result != 0)
                return result;
            relativeIdList = ShellItemIdList.FromPointer(pointer);
            return 0;
        }

        public int ParseDisplayName(IntPtr hwnd, IBindCtx bindContext,
            string displayName, out int eaten,
            out IntPtr relativePidl, ref SFGAO attributes, bool throwOnError = true)
        {
            // Validated before any native memory is allocated, so these throws need no cleanup.
            if (displayName == null)
                throw new ArgumentNullException(nameof(displayName));
            if (_folder == null)
                throw new NotSupportedException();

            // The native method takes a pointer to a 4-byte attribute mask that is read on input
            // and written on output, so the requested mask goes into COM memory first.
            var attrPtr = Marshal.AllocCoTaskMem(4);
            Marshal.WriteInt32(attrPtr, (int)attributes);
            try
            {
                var result = _folder.ParseDisplayName(hwnd, bindContext, displayName,
                    out eaten, out relativePidl,
                    attrPtr);
                // Read back only on success; after a failure the caller's attributes keep the
                // values they passed in.
                if (result.IsSuccess)
                    attributes = (SFGAO)Marshal.ReadInt32(attrPtr);
                // Callers test the int that ThrowOnError returns against 0.
                return result.ThrowOnError(throwOnError);
            }
            finally
            {
                if (attrPtr != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(attrPtr);
            }
        }

        public static int DesktopParseDisplayName(IBindCtx bindContext,
            string displayName, out ShellItemIdList relativeIdList,
            ref SFGAO attributes, bool throwOnError = true)
        {
            // Stays null whenever the static parse returns a non-zero code.
            relativeIdList = null;

            var result = DesktopParseDisplayName(bindContext, displayName,
                out IntPtr pointer, ref attributes, throwOnError);

            if (result != 0)
                return result;
            relativeIdList = ShellItemIdList.FromPointer(pointer);
            return 0;
        }

        public static int DesktopParseDisplayName(IBindCtx bindContext,
            string displayName, out IntPtr relativePidl,
            ref SFGAO attributes, bool throwOnError = true)
        {
            // SHParseDisplayName parses relative to the desktop, so the PIDL is absolute;
            // attributes is passed in as the requested mask and then overwritten with the result.
            return ShellUtilities.SHParseDisplayName(displayName, bindContext,
                out relativePidl, attributes, out attributes).ThrowOnError(throwOnError);
        }

        public static int DesktopParseDisplayName(string displayName,
            out IntPtr relativePidl, IBindCtx bindContext = null,
            bool throwOnError = true)
        {
            // Requests no attributes, and the local copy that receives the output is then dropped.
            var attributes = SFGAO.SFGAO_NONE;
            return ShellUtilities.SHParseDisplayName(displayName, bindContext,
                out relativePidl, attributes, out attributes).ThrowOnError(throwOnError);
        }

        public static int DesktopParseDisplayName(string displayName,
            out ShellItemIdList relativeIdList, IBindCtx bindContext = null,
            bool throwOnError = true)
        {
            relativeIdList = null;

            var result = DesktopParseDisplayName(displayName,
                out IntPtr pointer, bindContext, throwOnError);

            if (result != 0)
                return result;
            relativeIdList = ShellItemIdList.FromPointer(pointer);
            return 0;
        }

        public static int CompareAbsoluteIdLists(ShellItemIdList idList1,
            ShellItemIdList idList2,
            SHCIDS comparison = SHCIDS.SHCIDS_NONE, bool throwOnError = true)
        {
            // Absolute ID lists are relative to the desktop, so the desktop folder's CompareIDs
            // compares them along their whole path.
            return Desktop.CompareRelativeIdLists(idList1, idList2,
                comparison, throwOnError);
        }

        public static int CompareAbsoluteIdLists(IntPtr idList1, IntPtr idList2,
            SHCIDS comparison = SHCIDS.SHCIDS_NONE, bool throwOnError = true)
        {
            // Same desktop-based comparison as above, taking raw PIDLs that the caller still owns.
            return Desktop.CompareRelativeIdLists(idList1, idList2,
                comparison, throwOnError);
        }

        /// <summary>
        /// Compares two child PIDLs of this folder.
        /// </summary>
        /// <param name="relativeIdList1">
        /// A PIDL that identifies a child item of this folder.
        /// </param>
        /// <param name="relativeIdList2">
        /// A PIDL that identifies a child item of this folder.
        /// </param>
        /// <returns>
        /// A positive value when the first item is greater than the second one
        /// and vice-versa.
        ///
        /// Zero is returned if both items are equal.
        /// </returns>
        public int CompareRelativeIds(ShellItemIdList relativeIdList1,
            ShellItemIdList relativeIdList2,
            SHCIDS comparison = SHCIDS.SHCIDS_NONE, bool throwOnError = true)
        {
            // Wraps each argument in a new ShellItemIdList before delegating to the overload that
            // copies both to native memory.
            return CompareRelativeIdLists(
                new ShellItemIdList(relativeIdList1), new ShellItemIdList(relativeIdList2),
                comparison, throwOnError);
        }

        public int CompareRelativeIdLists(ShellItemIdList relativeIdList1,
            ShellItemIdList relativeIdList2,
            SHCIDS comparison = SHCIDS.SHCIDS_NONE, bool throwOnError = true)
        {
            // A null list becomes IntPtr.Zero. The nested finally blocks free the first copy even
            // when copying the second one throws.
            var pidl1 = relativeIdList1?.CopyToPointer() ?? IntPtr.Zero;
            try
            {
                var pidl2 = relativeIdList2?.CopyToPointer() ?? IntPtr.Zero;
                try
                {
                    return CompareRelativeIdLists(pidl1, pidl2,
                        comparison, throwOnError);
                }
                finally
                {
                    if (pidl2 != IntPtr.Zero)
                        Marshal.FreeCoTaskMem(pidl2);
                }
            }
            finally
            {
                if (pidl1 != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pidl1);
            }
        }

        public int CompareRelativeIdLists(IntPtr relativePidl1, IntPtr relativePidl2,
            SHCIDS comparison = SHCIDS.SHCIDS_NONE, bool throwOnError = true)
        {
            if (_folder == null)
                throw new NotSupportedException();
            // The comparison sign is in the low 16 bits of the HRESULT code, so the short cast
            // turns 0x0000FFFF into -1 and 0x00000001 into 1. Passed as an lParam, the SHCIDS
            // value carries the column number in its low 16 bits and flags above them.
            return (short)_folder.CompareIDs(
                    (nint)comparison, relativePidl1, relativePidl2)
                .ThrowOnError(throwOnError);
        }

        /// <summary>
        /// Enumerates the child items of this folder.
        /// </summary>
        public IEnumerable<Item> EnumerateChildren(SHCONTF? flags = null)
        {
            // This is an iterator, so none of this body runs until enumeration starts, and every
            // new enumeration binds again. Without flags the bind context stays null and the
            // handler uses its own defaults.
            IBindCtx bc = null;
            if (flags != null)
            {
                bc = ShellUtilities.CreateBindCtx();
                // The flags reach the enumerator through the bind context under the "SHCONTF" key.
                ShellUtilities.AddToBindCtx(bc, "SHCONTF", flags.Value);
            }

            // Binds the item itself rather than _folder, so this path does not check whether the
            // IShellFolder cast succeeded.
            _item.BindToHandler(bc, BHID.BHID_EnumItems, typeof(IEnumShellItems).GUID, out var rsvdEnum);
            var enumItems = (IEnumShellItems)rsvdEnum;
            // A hard cast of null gives null, so a missing enumerator yields an empty sequence
            // instead of throwing.
            if (enumItems == null)
                yield break;

            var index = 0;
            while (true)
            {
                IShellItem itemObj;
                try
                {
                    // Fetches one item at a time; any result other than S_OK, including S_FALSE at
                    // the end, stops the loop.
                    if (enumItems.Next(1, out itemObj, out _) != HRESULT.S_OK)
                        break;
                }
                catch
                {
                    // A fetch that throws ends the enumeration, since retrying the same call
                    // would fail again.
                    break;
                }

                // Items that FromItem cannot wrap are skipped without using an index, so returned
                // items are numbered without gaps. For example, if the second fetched item is
                // skipped, the third one gets index 1.
                var item = Item.FromItem(itemObj, false);
                if (item != null)
                {
                    item.Index = index++;
                    yield return item;
                }
            }
        }
    }
}
