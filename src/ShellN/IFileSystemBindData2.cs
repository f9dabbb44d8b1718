/*
 * Extends the find-data interface with a 64-bit file ID and a junction CLSID. The base methods are
 * declared again, first and in base order, because COM interop does not place inherited members in
 * a derived interface's vtable.
 */
using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    [ComImport, Guid("3acf075f-71db-4afa-81f0-3fc4fdf2a5b8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileSystemBindData2 : IFileSystemBindData
    {
        [PreserveSig]
        new HRESULT SetFindData(ref WIN32_FIND_DATA pfd);

        [PreserveSig]
        new HRESULT GetFindData(ref WIN32_FIND_DATA pfd);

        [PreserveSig]
        HRESULT SetFileID(ulong liFileID);

        [PreserveSig]
        HRESULT GetFileID(out ulong pliFileID);

        [PreserveSig]
        HRESULT SetJunctionCLSID([MarshalAs(UnmanagedType.LPStruct)] Guid clsid);

        [PreserveSig]
        HRESULT GetJunctionCLSID(out Guid pclsid);
    }
}
