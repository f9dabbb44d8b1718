using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    [ComImport, Guid("091162a4-bc96-411f-aae8-c5122cd03363"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ISharedBitmap
    {
        /// <summary>
        /// The HBITMAP stays owned by the shared bitmap object; the caller must not delete it.
        /// </summary>
        [PreserveSig]
        HRESULT GetSharedBitmap(out IntPtr phbm);
    }
}
