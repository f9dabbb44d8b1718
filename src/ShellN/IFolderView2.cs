/*
 * Extends the folder view interface with grouping, view properties, tile property lists, text,
 * folder flags, sort columns, selection access, verb invocation, icon size, group subsets, redraw
 * and rename. The inherited methods are declared again with new, first and in base order, because
 * COM interop builds a derived interface's vtable only from its own declarations. Moving or
 * dropping any of them shifts every later slot and sends calls to the wrong native method.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;
using ValviVan.Core.WindowsPropertySystem;
using _SORTCOLUMNS = ValviVan.Core.WindowsShell.SORTCOLUMN[];

namespace ShellN
{
    [ComImport, Guid("1af3a467-214f-4298-908e-06b03e0b39f9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFolderView2 : IFolderView
    {
        [PreserveSig]
        new HRESULT GetCurrentViewMode(out FOLDERVIEWMODE pViewMode);
        
        [PreserveSig]
        new HRESULT SetCurrentViewMode(FOLDERVIEWMODE ViewMode);
        
        [PreserveSig]
        new HRESULT GetFolder([MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        
        [PreserveSig]
        new HRESULT Item(int iItemIndex, out IntPtr ppidl);
        
        [PreserveSig]
        new HRESULT ItemCount(SVGIO uFlags, out int pcItems);
        
        [PreserveSig]
        new HRESULT Items(SVGIO uFlags, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        
        [PreserveSig]
        new HRESULT GetSelectionMarkedItem(out int piItem);
        
        [PreserveSig]
        new HRESULT GetFocusedItem(out int piItem);

        [PreserveSig]
        new HRESULT GetItemPosition(IntPtr pidl, ref POINT ppt);
        
        [PreserveSig]
        new HRESULT GetSpacing(ref POINT ppt);
        
        [PreserveSig]
        new HRESULT GetDefaultSpacing(ref POINT ppt);
        
        [PreserveSig]
        new HRESULT GetAutoArrange();
        
        [PreserveSig]
        new HRESULT SelectItem(int iItem, SVSIF dwFlags);
        
        [PreserveSig]
        new HRESULT SelectAndPositionItems(int cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] apidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] POINT[] apt, SVSIF dwFlags);

        /// <summary>
        /// The property key is passed by reference, so the native side receives a pointer to the
        /// caller's key.
        /// </summary>
        [PreserveSig]
        HRESULT SetGroupBy(ref PropertyKey key, bool fAscending);

        [PreserveSig]
        HRESULT GetGroupBy(out PropertyKey pkey, out bool pfAscending);

        /// <summary>
        /// The property value is marshaled in only, so the native side receives a pointer to a
        /// single PROPVARIANT.
        /// </summary>
        [PreserveSig]
        HRESULT SetViewProperty(IntPtr pidl, ref PropertyKey propkey, [In] PropVariant propvar);
        
        /// <summary>
        /// [In, Out] lets the values that the native side writes into the property value be copied
        /// back into the caller's PropVariant.
        /// </summary>
        [PreserveSig]
        HRESULT GetViewProperty(IntPtr pidl, ref PropertyKey propkey, [In, Out] PropVariant ppropvar);
        
        /// <summary>
        /// The property list travels as a UTF-16 string and applies to the item identified by the
        /// pidl pointer.
        /// </summary>
        [PreserveSig]
        HRESULT SetTileViewProperties(IntPtr pidl, [MarshalAs(UnmanagedType.LPWStr)] string pszPropList);

        [PreserveSig]
        HRESULT SetExtendedTileViewProperties(IntPtr pidl, [MarshalAs(UnmanagedType.LPWStr)] string pszPropList);
        
        [PreserveSig]
        HRESULT SetText(FVTEXTTYPE iType, [MarshalAs(UnmanagedType.LPWStr)] string pwszText);

        [PreserveSig]
        HRESULT SetCurrentFolderFlags(FOLDERFLAGS dwMask, FOLDERFLAGS dwFlags);

        [PreserveSig]
        HRESULT GetCurrentFolderFlags(out FOLDERFLAGS pdwFlags);

        [PreserveSig]
        HRESULT GetSortColumnCount(out int pcColumns);
        
        /// <summary>
        /// The array is sized by cColumns, so the native side reads that many entries, and the
        /// array must hold at least cColumns.
        /// </summary>
        [PreserveSig]
        HRESULT SetSortColumns([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] _SORTCOLUMNS rgSortColumns, int cColumns);
        
        /// <summary>
        /// The caller allocates the array, sized for example from GetSortColumnCount. The [Out]
        /// attribute copies the entries that the native side fills back into it.
        /// </summary>
        [PreserveSig]
        HRESULT GetSortColumns([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] _SORTCOLUMNS rgSortColumns, int cColumns);
        
        /// <summary>
        /// Returns the item at an index as the interface that riid names, typed as an IUnknown
        /// object for the caller to cast.
        /// </summary>
        [PreserveSig]
        HRESULT GetItem(int iItem, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        
        [PreserveSig]
        HRESULT GetVisibleItem(int iStart, bool fPrevious, out int piItem);
        
        [PreserveSig]
        HRESULT GetSelectedItem(int iStart, out int piItem);
        
        [PreserveSig]
        HRESULT GetSelection(bool fNoneImpliesFolder, out IShellItemArray ppsia);
        
        [PreserveSig]
        HRESULT GetSelectionState(IntPtr pidl, out SVSIF pdwFlags);
        
        /// <summary>
        /// Unlike the LPWStr text parameters, the verb is marshaled as an ANSI string.
        /// </summary>
        [PreserveSig]
        HRESULT InvokeVerbOnSelection([MarshalAs(UnmanagedType.LPStr)] string pszVerb);
        
        [PreserveSig]
        HRESULT SetViewModeAndIconSize(FOLDERVIEWMODE uViewMode, int iImageSize);
        
        [PreserveSig]
        HRESULT GetViewModeAndIconSize(out FOLDERVIEWMODE puViewMode, out int piImageSize);
        
        [PreserveSig]
        HRESULT SetGroupSubsetCount(int cVisibleRows);
        
        [PreserveSig]
        HRESULT GetGroupSubsetCount(out int pcVisibleRows);
        
        [PreserveSig]
        HRESULT SetRedraw(bool fRedrawOn);
        
        /// <summary>
        /// No out parameter is given, so the answer is carried in the returned HRESULT itself.
        /// </summary>
        [PreserveSig]
        HRESULT IsMoveInSameFolder();
        
        [PreserveSig]
        HRESULT DoRename();
    }
}
