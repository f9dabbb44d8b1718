/*
 * Declares a COM interface for querying and driving a folder view: view mode, folder, items by
 * index, focus, selection, positions, spacing and auto-arrange. Declaration order fixes the vtable
 * layout, which IFolderView2 repeats.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;
using _SORTCOLUMNS = ValviVan.Core.WindowsShell.SORTCOLUMN[];

namespace ShellN
{
    [ComImport, Guid("cde725b0-ccc9-4519-917e-325d72fab4ce"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFolderView
    {
        [PreserveSig]
        HRESULT GetCurrentViewMode(out FOLDERVIEWMODE pViewMode);
        
        [PreserveSig]
        HRESULT SetCurrentViewMode(FOLDERVIEWMODE ViewMode);
        
        /// <summary>
        /// The Guid is marshaled as a pointer to the interface ID, and the returned object is typed
        /// as IUnknown for the caller to cast to the interface it asked for.
        /// </summary>
        [PreserveSig]
        HRESULT GetFolder([MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        
        /// <summary>
        /// The item's PIDL comes back as a raw pointer that the marshaler neither copies nor frees.
        /// </summary>
        [PreserveSig]
        HRESULT Item(int iItemIndex, out IntPtr ppidl);
        
        [PreserveSig]
        HRESULT ItemCount(SVGIO uFlags, out int pcItems);
        
        [PreserveSig]
        HRESULT Items(SVGIO uFlags, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        
        [PreserveSig]
        HRESULT GetSelectionMarkedItem(out int piItem);
        
        [PreserveSig]
        HRESULT GetFocusedItem(out int piItem);

        [PreserveSig]
        HRESULT GetItemPosition(IntPtr pidl, ref POINT ppt);
        
        [PreserveSig]
        HRESULT GetSpacing(ref POINT ppt);
        
        [PreserveSig]
        HRESULT GetDefaultSpacing(ref POINT ppt);
        
        /// <summary>
        /// With no out parameter, the answer is carried in the returned HRESULT itself.
        /// </summary>
        [PreserveSig]
        HRESULT GetAutoArrange();
        
        [PreserveSig]
        HRESULT SelectItem(int iItem, SVSIF dwFlags);
        
        /// <summary>
        /// Both arrays are sized by cidl, so the native side reads cidl entries from each, and each
        /// array needs at least that many.
        /// </summary>
        [PreserveSig]
        HRESULT SelectAndPositionItems(int cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] apidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] POINT[] apt, SVSIF dwFlags);
    }
}
