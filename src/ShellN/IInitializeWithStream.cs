/*
 * Declares IInitializeWithStream, which gives a handler a COM IStream together with an STGM access
 * mode, and returns the handler's HRESULT.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    [ComImport, Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IInitializeWithStream
    {
        [PreserveSig]
        HRESULT Initialize(IStream pstream, STGM grfMode);
    }
}
