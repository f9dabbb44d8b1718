using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    [ComImport, Guid("000214e4-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu
    {
        /// <summary>
        /// On success the HRESULT's code is the largest command offset used plus one.
        /// </summary>
        [PreserveSig]
        HRESULT QueryContextMenu(IntPtr hmenu, int indexMenu, int idCmdFirst, int idCmdLast, CMF uFlags);

        [PreserveSig]
        HRESULT InvokeCommand(ref CMINVOKECOMMANDINFOEX pici);

        /// <summary>
        /// pszName is a caller buffer of cchMax characters, wide or ANSI as uType asks.
        /// </summary>
        [PreserveSig]
        HRESULT GetCommandString(IntPtr idCmd, int uType, IntPtr pReserved, IntPtr pszName, int cchMax);
    }
}
