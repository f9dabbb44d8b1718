using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    /// <summary>
    /// IOleCommandTarget (same IID and slots) with the text and input arguments as raw pointers,
    /// so a variable-length OLECMDTEXT buffer or a null input VARIANT can be passed.
    /// </summary>
    [ComImport, Guid("b722bccb-4e68-101b-a2bc-00aa00404770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IOleCommandTargetPtr
    {
        [PreserveSig]
        HRESULT QueryStatus([MarshalAs(UnmanagedType.LPStruct)] Guid pguidCmdGroup, int cCmds,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] OLECMD[] prgCmds, IntPtr pCmdText);

        [PreserveSig]
        HRESULT Exec([MarshalAs(UnmanagedType.LPStruct)] Guid pguidCmdGroup, int nCmdID, OLECMDEXECOPT nCmdexecopt, IntPtr pvaIn, ref object pvaOut);
    }
}
