/*
 * Declares a COM interface that reads and sets folder view options; the setter takes a mask
 * alongside the flag values.
 */
using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    [ComImport, Guid("3cc974d2-b302-4d36-ad3e-06d93f695d3f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFolderViewOptions
    {
        [PreserveSig]
        HRESULT SetFolderViewOptions(FOLDERVIEWOPTIONS fvoMask, FOLDERVIEWOPTIONS fvoFlags);

        [PreserveSig]
        HRESULT GetFolderViewOptions(out FOLDERVIEWOPTIONS pfvoFlags);
    }
}
