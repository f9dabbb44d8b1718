using ValviVan.Core;
using ValviVan.Core.WindowsPropertySystem;
using ValviVan.Core.WindowsShell;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ShellN
{
    /// <summary>Extension methods for interoperability.</summary>
    internal static partial class Extensions
    {
        /// <summary>
        /// Creates a storage item object from an existing shell item object.
        /// </summary>
        /// <param name="item">A pointer to the IShellItem interface for a shell item object. This must be a nonvolatile item capable of returning child IShellItem objects through the BindToHandler method. The item must also specify the root of a tree. Typically, these are the file system root items.</param>
        /// <param name="options">STORAGEITEM_FROM_SHELLITEM_CREATE_OPTIONS CreateForAny indicates that no optimizations should be made, CreateForModification indicates that the caller plans to write to the storage item, and CreateForNonModification indicates that the returned item will remain unwritten. If STORAGEITEM_FROM_SHELLITEM_CREATE_OPTIONS CreateForNonModification is specified and the shell item is not nonvolatile, the function returns ERROR_MONIKER_NEED_FILENAME to indicate that the item must first be saved to disk</param>
        /// <param name="riid">The IID of the requested. A nonvolatile IShellItem instance.</param>
        /// <param name="ppv">When this method returns, contains information about the conversion from the IShellItem to a storage item.</param>
        [return: MarshalAs(UnmanagedType.Error)]
        [DllImport("Windows.Storage.dll")]
        public static extern HRESULT CreateStorageItemFromShellItem(IShellItem item, ref STORAGEITEM_FROM_SHELLITEM_CREATE_OPTIONS options, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IInspectable)] out object ppv);

        /// <summary>
        /// Creates a shell item object rooted in a known folder. This function is most useful to create an IShellItem or IShellItemArray interface base object to bind from as input into ParseAndCreateItem or BindToObject.
        /// </summary>
        /// <param name="kfid">A reference to the KNOWNFOLDERID that identifies the known folder for which to create an item.</param>
        /// <param name="dwKFFlags">One or more KNOWN_FOLDER_FLAGs that are used when calling the IKnownFolderManager::GetFolder or IKnownFolder::GetPath methods. These can usually be set to KF_FLAG_DEFAULT.</param>
        /// <param name="pszItem">A null-terminated Unicode string that contains the display name of the child item relative to the known folder.</param>
        /// <param name="riid">Reference to the IID of the interface to retrieve through ppv, typically IID_IShellItem.</param>
        /// <param name="ppv">When this method returns, contains on output a pointer to the new shell item object when implemented.</param>
        [return: MarshalAs(UnmanagedType.Error)]
        [DllImport("shell32.dll")]
        public static extern HRESULT SHCreateItemInKnownFolder([MarshalAs(UnmanagedType.LPStruct)] Guid kfid, KNOWN_FOLDER_FLAG dwKFFlags, [MarshalAs(UnmanagedType.LPWStr)] string pszItem, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        /// <summary>
        /// Takes the display name of a file object and returns the corresponding item identifier list (PIDL), which identifies the object within its parent folder.
        /// </summary>
        /// <param name="pszPath">A pointer to a zero-terminated wide string that contains the display name to parse.</param>
        /// <param name="pbc">A pointer to an IBindCtx interface on a bind context object used to pass optional parameters to the parsing function. The function uses the bind context when it calls the IParseDisplayName::ParseDisplayName method of the IShellFolder interface object for the parent folder. This parameter can be null. For more information, see Using Bind Context Objects.</param>
        /// <param name="riid">A reference to the GUID of the shell item interface to retrieve through ppv. Typically, set this to IID_IShellItem.</param>
        /// <param name="ppv">When this method returns, contains a pointer to the item's interface object.</param>
        [return: MarshalAs(UnmanagedType.Error)]
        [DllImport("shell32.dll")]
        public static extern HRESULT SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string pszPath, IBindCtx pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        /// <summary>
        /// Takes an item identifier list (PIDL) and returns the corresponding item object.
        /// </summary>
        /// <param name="pidl">The PIDL of a file system object.</param>
        /// <param name="riid">The GUID of the shell item interface to retrieve through ppv. Typically, set this to IID_IShellItem.</param>
        /// <param name="ppv">When this method returns, contains a pointer to the item's interface object.</param>
        [return: MarshalAs(UnmanagedType.Error)]
        [DllImport("shell32.dll")]
        public static extern HRESULT SHCreateItemFromIDList(IntPtr pidl, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        /// <summary>
        /// Retrieves a shell item object from a source shell data object. 
        /// </summary>
        /// <param name="pdtobj">A pointer to the source IDataObject.</param>
        /// <param name="dwFlags">One or more values from the DATAOBJ_GET_ITEM_FLAGS enumeration to control which item to retrieve from within the data object.</param>
        /// <param name="riid">A pointer to an interface definition. Typically, this is an IShellItem interface. </param>
        /// <param name="ppv">On output, an interface with the specified definition from the returned item.</param>
        [return: MarshalAs(UnmanagedType.Error)]
        [DllImport("shell32.dll")]
        public static extern HRESULT SHGetItemFromDataObject(IDataObject pdtobj, DATAOBJ_GET_ITEM_FLAGS dwFlags, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        /// <summary>
        /// Retrieves an item identifier list (PIDL) from a Shell object.
        /// </summary>
        /// <param name="punk">A pointer to an IUnknown interface that represents the object for which to retrieve the PIDL. Objects that support this interface include shell folders and namespace extensions. For a list, see Remarks.</param>
        /// <param name="ppidl">The address of a pointer to an allocated PIDL on output.</param>
        [return: MarshalAs(UnmanagedType.Error)]
        [DllImport("shell32.dll")]
        public static extern HRESULT SHGetIDListFromObject([MarshalAs(UnmanagedType.IUnknown)] this object punk, out IntPtr ppidl);

        /// <summary>
        /// Gets a reference to one of the system image lists.
        /// </summary>
        /// <param name="iImageList">One of the SHIL_ values that specifies which image list to retrieve.</param>
        /// <param name="riid">Typically, set this to IID_IImageList. You can also use IID_IImageList2.</param>
        /// <param name="ppv">Specifies an interface reference of the requested image list upon return. The image list is an instance of the requested interface</param>
        [return: MarshalAs(UnmanagedType.Error)]
        [DllImport("shell32.dll")]
        public static extern HRESULT SHGetImageList(SHIL iImageList, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        /// <summary>
        /// Maps a PIDL to an index value in the system image list.
        /// </summary>
        /// <param name="pshf">A pointer to an IShellFolder interface.</param>
        /// <param name="pidl">A pointer to an item identifier list (PIDL) that uniquely identifies the object relative to the parent folder.</param>
        /// <param name="piIndexSel">A pointer to a variable that receives the index of the specified image in the system image lists. This value is set to -1 if the pidl cannot be determined.</param>
        [DllImport("shell32.dll")]
        public static extern int SHMapPIDLToSystemImageListIndex(IShellFolder pshf, IntPtr pidl, out int piIndexSel);

        /// <summary>
        /// Opens a Shell folder and simultaneously selects one or more items in that folder.
        /// </summary>
        /// <param name="pidlFolder">The PIDL of the target folder relative to the desktop for the items to be selected. If this parameter is NULL, the desktop is the target folder.</param>
        /// <param name="cidl">A count of the number of items to be selected. If this parameter is zero, no items are selected in the target folder.</param>
        /// <param name="apidl">An address of the first element of an array of PIDLs for the items that you want to select.</param>
        /// <param name="dwFlags">The user can use the arrow keys to navigate between the selected items. If the root of a file name space extension (such as the My Computer folder) is specified in pidlFolder, a process is created without a user interface. To interact with namespace in such a case, use the SHBindToObject with the pidlFolder</param>
        [return: MarshalAs(UnmanagedType.Error)]
        [DllImport("shell32.dll")]
        public static extern HRESULT SHOpenFolderAndSelectItems(IntPtr pidlFolder, int cidl, IntPtr[] apidl, OFASI dwFlags);

        /// <summary>
        /// Creates an IShellItem for a child PIDL. The parent is given either as an absolute PIDL
        /// or as an IShellFolder, and pidl is relative to that parent.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [DllImport("shell32.dll")]
        public static extern HRESULT SHCreateItemWithParent(IntPtr pidlParent, IShellFolder psfParent, IntPtr pidl, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        /// <summary>
        /// Tests whether two item identifier lists (PIDLs) are equal.
        /// </summary>
        /// <param name="pidl1">The first PIDL.</param>
        /// <param name="pidl2">The second PIDL.</param>
        /// <returns>True if the two PIDLs are equal, otherwise false.</returns>
        [DllImport("shell32.dll")]
        public static extern bool ILIsEqual(IntPtr pidl1, IntPtr pidl2);

        /// <summary>
        /// Retrieves information about an object in the file system, such as a file, folder, directory, or drive root.
        /// </summary>
        /// <param name="pszPath">A pointer to a null-terminated string of maximum length MAX_PATH that contains the path and file name.</param>
        /// <param name="dwFileAttributes">Indicates which file attributes from SFGAOF are requested</param>
        /// <param name="psfi">File attributes of a file or directory.</param>
        /// <param name="uFlags">The flags that specify the file information to retrieve.</param>
        /// <param name="cbFileInfo">The size, in bytes, of the SHFILEINFO structure pointed to by the psfi parameter.</param>
        /// <returns>A value that depends upon which parameters you specify.</returns>
        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo", CharSet = CharSet.Unicode)]
        private static extern IImageList SHGetFileInfoAsImageList(
            string pszPath,
            int dwFileAttributes,
            ref SHFILEINFO psfi,
            int cbFileInfo,
            int uFlags);

        /// <summary>
        /// Takes a fully qualified PIDL and returns:
        /// <li>an IShellFolder pointer to the parent of the object specified by the PIDL</li>
        /// <li>an item identifier list (PIDL) that identifies the object relative to its parent folder</li>
        /// This function cannot be used to return an interface for a virtual folder, such as
        /// Control Panel. This function is equivalent to IShellFolder::ParseDisplayName for
        /// parsing a file system path. Another difference is that this function indirectly allows
        /// you to specify the riid of any interface supported by the parent folder's IShellFolder object.
        /// However, you cannot specify the IID_IShellLink interface since you cannot bind to a shell
        /// link object through this function.
        /// </summary>
        /// <param name="pidl">An item identifier list (PIDL) that specifies the object whose parent folder is requested. This must be a fully qualified PIDL.</param>
        /// <param name="riid">The GUID of the interface that is requested of the parent folder. Typically, you will request the IShellFolder interface object, but any interface in its inheritance chain can also be requested.</param>
        /// <param name="ppv">When this method returns, contains the interface pointer requested in riid, typically IShellFolder.</param>
        /// <param name="ppidlLast">The address of a PIDL. PIDL to be set to the last ITEMIDLIST in the PIDL specified by the pidl argument. This ITEMIDLIST does not necessarily describe a direct child of the parent folder.</param>
        [return: MarshalAs(UnmanagedType.Error)]
        [DllImport("shell32.dll")]
        public static extern HRESULT SHBindToParent(IntPtr pidl, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv, IntPtr ppidlLast);

        /// <summary>
        /// Converts a STRRET structure to a BSTR.
        /// </summary>
        /// <param name="pstr">A pointer to a STRRET structure to convert. After the function returns, this structure is no longer usable. </param>
        /// <param name="pidl">A pointer to a specific file's item identifier list (PIDL).</param>
        /// <param name="pbstr">When this function returns successfully, a pointer to an allocated and filled BSTR structure that contains the converted STRRET structure</param>
        [return: MarshalAs(UnmanagedType.Error)]
        [DllImport("shlwapi.dll")]
        public static extern HRESULT StrRetToBSTR(IntPtr pstr, IntPtr pidl, [MarshalAs(UnmanagedType.BStr)] out string pbstr);

        /// <summary>
        /// Toplevel shell browser. This provides the context for a browser window.
        /// </summary>
        public static readonly Guid SID_STopLevelBrowser = new Guid("4c96be40-915c-11cf-99d3-00aa004ae837");

        /// <summary>
        /// Converts the specified IWithIdList IdList to a pointer memory structure.
        /// This methods loads the full path PIDL for the specified IWith IdList.
        /// </summary>
        /// <param name="idList">Reference to an object having a list of ITEMIDs.</param>
        /// <returns>The pointer to the ITEMIDLIST structure concatenation, or null if the idList parameter or its list is null.</returns>
        public static ComMemory ToPIDL(this IWithIdList idList)
        {
            // Both a null wrapper and a null IdList yield null rather than an empty PIDL.
            if (idList == null || idList.IdList == null) return null;
            int size;
            // The pointer is handed to ComMemory, which frees it with FreeCoTaskMem when disposed.
            // Callers should dispose the result and not free the pointer separately.
            var ptr = idList.IdList.CopyToPointer(out size);
            return new ComMemory(ptr, size);
        }

        /// <summary>
        /// Gets reference to one of the system image lists.
        /// </summary>
        public static IImageList GetImageList(SHIL shil)
        {
            // The HRESULT is not checked. On failure, or if the object is not an IImageList,
            // callers receive null.
            SHGetImageList(shil, typeof(IImageList).GUID, out object imageList);
            return imageList as IImageList;
        }

        public static ImageSource GetItemIconAsImageSource(this IShellItem item, SHIL shil)
        {
            // A zero handle covers every failure path of GetItemIconHandle, so this method returns
            // null instead of throwing.
            var handle = GetItemIconHandle(item, shil);
            if (handle == IntPtr.Zero) return null;

            int size;
            // The pixel size must match the icon size of the chosen image list, otherwise the
            // bitmap is cropped or padded. Any SHIL value not listed is treated as 16 pixels.
            switch (shil)
            {
                case SHIL.SHIL_JUMBO:
                    size = 256;
                    break;

                case SHIL.SHIL_EXTRALARGE:
                    size = 48;
                    break;

                case SHIL.SHIL_LARGE:
                    size = 32;
                    break;

                default:
                    size = 16;
                    break;
            }
            return Imaging.CreateBitmapSourceFromHIcon(
                handle,
                new System.Windows.Int32Rect(0, 0, size, size),
                BitmapSizeOptions.FromEmptyOptions());
        }

        public static Icon GetItemIconAsIcon(this IShellItem item, SHIL shil)
        {
            var handle = GetItemIconHandle(item, shil);
            if (handle == IntPtr.Zero) return null;
            // Icon.FromHandle does not take ownership, so disposing the Icon does not destroy the
            // HICON.
            return Icon.FromHandle(handle);
        }

        /// <summary>
        /// https://stackoverflow.com/a/4795516
        /// </summary>
        public static IntPtr GetItemIconHandle(IShellItem item, SHIL shil)
        {
            // Only items that expose IParentAndItem can be mapped to a parent folder and child
            // PIDL. Any other item yields no icon.
            if (!(item is IParentAndItem pi))
            {
                return IntPtr.Zero;
            }

            IShellFolder parentFolder;
            IntPtr pidl;
            try
            {
                // IntPtr.Zero skips retrieving the parent's absolute PIDL. Error HRESULTs and
                // exceptions both end in a zero handle.
                if (pi.GetParentAndItem(IntPtr.Zero, out parentFolder, out pidl).IsError)
                {
                    return IntPtr.Zero;
                }
            }
            catch
            {
                return IntPtr.Zero;
            }

            // The return value is the normal-state image index and is what GetIcon uses. The out
            // value receives the selected-state index and is not used.
            var result = SHMapPIDLToSystemImageListIndex(parentFolder, pidl, out int imageIndex);
            // The child PIDL is only needed for the index lookup, so it is freed before the image
            // list is fetched.
            Marshal.FreeCoTaskMem(pidl);
            var imageList = GetImageList(shil);
            if (imageList == null) return IntPtr.Zero;

            // IImageList.GetIcon creates a new HICON, and the caller is responsible for destroying
            // it.
            imageList.GetIcon(result, ILD.ILD_NORMAL, out IntPtr hIcon);
            return hIcon;
        }
    }

    /// <summary>
    /// The field order and the fixed buffer lengths of 260 and 80 characters must match the
    /// native SHFILEINFO layout. CharSet must agree with the Unicode entry point declared
    /// above.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    internal static partial class Extensions
    {
        /// <summary>
        /// Gets a dictionary object referencing the specified IPropertyStore object. The dictionary
        /// keys are strings representing ValviVan.Core.WindowsPropertySystem.<see cref="PropertyKey"/> structures.
        /// </summary>
        /// <param name="ps">The property store object to wrap in a dictionary object.</param>
        /// <returns>Dictionary of PropertyKey structures and their represented value.</returns>
        public static IDictionary<PropertyKey, object> GetProperties(this IPropertyStore ps)
        {
            // Each call builds a new dictionary object around the same store.
            return new PropertyStoreDictionary(ps);
        }

        /// <summary>
        /// Same as the IPropertyStore overload, but keyed by property name strings.
        /// </summary>
        public static IDictionary<string, object> GetProperties(this INamedPropertyStore ps)
        {
            return new NamedPropertyStoreDictionary(ps);
        }

        /// <summary>
        /// Gets the value of the ValviVan.Core.WindowsPropertySystem.<see cref="PropertyKey"/> converted to
        /// the specified type <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">The type we want to return.</typeparam>
        /// <param name="ps">The IPropertyStore COM object whose values are fetched.</param>
        /// <param name="pk">The ValviVan.Core.WindowsPropertySystem.<see cref="PropertyKey"/> structure whose value is to be fetched.</param>
        /// <param name="defaultValue">The value to return in case of error or if undefined.</param>
        public static T GetValue<T>(this IPropertyStore ps, PropertyKey pk, T defaultValue = default)
        {
            // A null store is not an error: the default comes back without any COM call.
            if (ps == null) return defaultValue;
            using (var v = new PropVariant())
            {
                // The PropVariant is disposed when the using block ends, so the value is converted
                // before leaving it.
                if (ps.GetValue(ref pk, v).IsFalse) return defaultValue;
                return Conversions.ChangeType(v.Value, defaultValue);
            }
        }

        /// <summary>
        /// Tries to get the value of the ValviVan.Core.WindowsPropertySystem.<see cref="PropertyKey"/> converted
        /// to the specified type <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">The type we want to return.</typeparam>
        /// <param name="ps">The IPropertyStore COM object whose values are fetched.</param>
        /// <param name="pk">The ValviVan.Core.WindowsPropertySystem.<see cref="PropertyKey"/> structure whose value is to be fetched.</param>
        /// <param name="value">The value to return in case of success or null if undefined.</param>
        /// <returns>True if the value is defined and converted to the wanted type, otherwise false.</returns>
        public static bool TryGetValue<T>(this IPropertyStore ps, PropertyKey pk, out T value)
        {
            if (ps == null)
            {
                value = default;
                return false;
            }
            using (var v = new PropVariant())
            {
                if (ps.GetValue(ref pk, v).IsFalse)
                {
                    value = default;
                    return false;
                }
                // Success depends on the conversion as well. A property that is present but cannot
                // be converted to T still returns false.
                return Conversions.TryChangeType(v.Value, out value);
            }
        }

        /// <summary>
        /// Gets the value of the ValviVan.Core.WindowsPropertySystem.<see cref="PropertyKey"/>.
        /// </summary>
        /// <param name="ps">The IPropertyStore COM object whose values are fetched.</param>
        /// <param name="pk">The ValviVan.Core.WindowsPropertySystem.<see cref="PropertyKey"/> structure whose value is to be fetched.</param>
        /// <param name="defaultValue">The value to return in case of error or if undefined.</param>
        public static object GetValue(this IPropertyStore ps, PropertyKey pk, object defaultValue = null)
        {
            // A null store is not an error: the default comes back without any COM call.
            if (ps == null) return defaultValue;
            using (var v = new PropVariant())
            {
                if (ps.GetValue(ref pk, v).IsFalse) return defaultValue;
                return Conversions.ChangeType(v.Value, defaultValue);
            }
        }

        /// <summary>
        /// Tries to get the value of the ValviVan.Core.WindowsPropertySystem.<see cref="PropertyKey"/>.
        /// </summary>
        /// <param name="ps">The IPropertyStore COM object whose values are fetched.</param>
        /// <param name="pk">The ValviVan.Core.WindowsPropertySystem.<see cref="PropertyKey"/> structure whose value is to be fetched.</param>
        /// <param name="value">The value to return in case of success or null if undefined.</param>
        /// <returns>True if the value is defined, otherwise false.</returns>
        public static bool TryGetValue(this IPropertyStore ps, PropertyKey pk, out object value)
        {
            if (ps == null)
            {
                value = default;
                return false;
            }
            using (var v = new PropVariant())
            {
                if (ps.GetValue(ref pk, v).IsFalse)
                {
                    value = default;
                    return false;
                }
                // The raw variant value is returned with no conversion.
                value = v.Value;
                return true;
            }
        }
    }
}
