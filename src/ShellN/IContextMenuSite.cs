/*
 * Declares IContextMenuSite, whose one method asks a site to show the popup for a context menu
 * object at a point, with CMF flags.
 */
using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    [ComImport, Guid("0811aebe-0b87-4c54-9e72-548cf649016b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenuSite
    {
        [PreserveSig]
        HRESULT DoContextMenuPopup([MarshalAs(UnmanagedType.IUnknown)] object punkContextMenu, CMF fFlags, POINT pt);
    }
}
