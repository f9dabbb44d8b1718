/*
 * Declares IContextMenu3, which adds HandleMenuMsg2 to IContextMenu2; the inherited methods are
 * declared again with new in the same order, since that order fixes the vtable slots.
 */
using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    [ComImport, Guid("bcfce0a0-ec17-11d0-8d10-00a0c90f2719"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu3 : IContextMenu2
    {
        [PreserveSig]
        new HRESULT QueryContextMenu(IntPtr hmenu, int indexMenu, int idCmdFirst, int idCmdLast, CMF uFlags);

        [PreserveSig]
        new HRESULT InvokeCommand(ref CMINVOKECOMMANDINFOEX pici);

        [PreserveSig]
        new HRESULT GetCommandString(IntPtr idCmd, int uType, IntPtr pReserved, IntPtr pszName, int cchMax);

        [PreserveSig]
        new HRESULT HandleMenuMsg(int uMsg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Unlike HandleMenuMsg, this method also hands back the message's result, through
        /// plResult.
        /// </summary>
        [PreserveSig]
        HRESULT HandleMenuMsg2(int uMsg, IntPtr wParam, IntPtr lParam, out IntPtr plResult);
    }
}
