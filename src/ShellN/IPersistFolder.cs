using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    /// <summary>
    /// The IPersist method is declared again first, because interop does not supply base
    /// interface slots.
    /// </summary>
    [ComImport, Guid("000214ea-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPersistFolder : IPersist
    {
        [PreserveSig]
        new HRESULT GetClassID(out Guid pClassID);

        [PreserveSig]
        HRESULT Initialize(IntPtr pidl);
    }
}
