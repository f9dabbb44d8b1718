using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ShellN
{
    [ComImport, Guid("fec87aaf-35f9-447a-adb7-20234491401a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPreviewHandlerFrame
    {
        /// <summary>
        /// pinfo points to a PREVIEWHANDLERFRAMEINFO the frame fills in.
        /// </summary>
        [PreserveSig]
        HRESULT GetWindowContext(IntPtr pinfo);

        [PreserveSig]
        HRESULT TranslateAcceleratorW(ref MSG pmsg);
    }
}
