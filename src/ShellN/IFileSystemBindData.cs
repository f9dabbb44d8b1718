/*
 * Declares a COM interface that stores and returns a WIN32_FIND_DATA record, passed by reference
 * so the native side reads or fills the caller's own struct.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    [ComImport, Guid("01E18D10-4D8B-11d2-855D-006008059367"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileSystemBindData
    {
        [PreserveSig]
        HRESULT SetFindData(ref WIN32_FIND_DATA pfd);

        [PreserveSig]
        HRESULT GetFindData(ref WIN32_FIND_DATA pfd);
    }
}
