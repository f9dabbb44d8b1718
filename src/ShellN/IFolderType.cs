/*
 * Declares a COM interface whose one method returns a folder type as a Guid.
 */
using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    [ComImport, Guid("053B4A86-0DC9-40A3-B7ED-BC6A2E951F48"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFolderType
    {
        [PreserveSig]
        HRESULT GetFolderType(out Guid pTypeId);
    }
}
