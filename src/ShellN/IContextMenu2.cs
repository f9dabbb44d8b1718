using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    /// <summary>
    /// The IContextMenu methods are declared again first, because interop does not supply base
    /// interface slots.
    /// </summary>
    [ComImport, Guid("000214f4-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu2 : IContextMenu
    {
        [PreserveSig]
        new HRESULT QueryContextMenu(IntPtr hmenu, int indexMenu, int idCmdFirst, int idCmdLast, CMF uFlags);

        [PreserveSig]
        new HRESULT InvokeCommand(ref CMINVOKECOMMANDINFOEX pici);

        [PreserveSig]
        new HRESULT GetCommandString(IntPtr idCmd, int uType, IntPtr pReserved, IntPtr pszName, int cchMax);

        [PreserveSig]
        HRESULT HandleMenuMsg(int uMsg, IntPtr wParam, IntPtr lParam);
    }
}
