/*
 * Declares IPersistFile on IPersist, with IsDirty and Load; GetClassID is declared again with new
 * so that it keeps the IPersist slot.
 */
using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    [ComImport, Guid("0000010b-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPersistFile : IPersist
    {
        [PreserveSig]
        new HRESULT GetClassID(out Guid pClassID);

        /// <summary>
        /// The result is S_OK or S_FALSE, so test IsOk instead of IsSuccess.
        /// </summary>
        [PreserveSig]
        HRESULT IsDirty();

        [PreserveSig]
        HRESULT Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, STGM dwMode);
    }
}
