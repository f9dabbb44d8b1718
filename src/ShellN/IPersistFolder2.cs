using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    [ComImport, Guid("1ac3d9f0-175c-11d1-95be-00609797ea4f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPersistFolder2 : IPersistFolder
    {
        [PreserveSig]
        new HRESULT GetClassID(out Guid pClassID);

        [PreserveSig]
        new HRESULT Initialize(IntPtr pidl);

        /// <summary>
        /// The absolute PIDL is allocated by the folder; the caller frees it with CoTaskMemFree.
        /// </summary>
        [PreserveSig]
        HRESULT GetCurFolder(out IntPtr ppidl);
    }
}
