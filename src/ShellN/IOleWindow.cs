using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    [ComImport, Guid("00000114-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IOleWindow
    {
        /// <summary>
        /// The window handle is written through phwnd, which must point to storage for one handle.
        /// </summary>
        [PreserveSig]
        HRESULT GetWindow(IntPtr phwnd);

        [PreserveSig]
        HRESULT ContextSensitiveHelp(bool fEnterMode);
    }
}
