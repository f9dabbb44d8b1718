/*
 * Declares a COM interface whose one call initializes an object from a file path, passed as a
 * UTF-16 string, with an STGM access mode.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    [ComImport, Guid("b7d14566-0509-4cce-a71f-0a554233bd9b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IInitializeWithFile
    {
        [PreserveSig]
        HRESULT Initialize([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, STGM grfMode);
    }
}
