/*
 * Declares IInitializeWithItem, which gives a handler the shell item it works on together with an
 * STGM access mode.
 */
using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    [ComImport, Guid("7f73be3f-fb79-493c-a6c7-7ee14e245841"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IInitializeWithItem
    {
        [PreserveSig]
        HRESULT Initialize(IShellItem psi, STGM grfMode);
    }
}
