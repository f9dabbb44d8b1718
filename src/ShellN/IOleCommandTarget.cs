/*
 * Declares IOleCommandTarget with marshaled arguments: QueryStatus fills an OLECMD array for a
 * command group, and Exec runs a command whose input and output are objects.
 */
using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    [ComImport, Guid("b722bccb-4e68-101b-a2bc-00aa00404770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IOleCommandTarget
    {
        /// <summary>
        /// cCmds sets how many OLECMD entries go in and come back out, and pCmdText is a single
        /// fixed-size OLECMDTEXT passed by reference.
        /// </summary>
        [PreserveSig]
        HRESULT QueryStatus([MarshalAs(UnmanagedType.LPStruct)] Guid pguidCmdGroup, int cCmds,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] OLECMD[] prgCmds, ref OLECMDTEXT pCmdText);

        /// <summary>
        /// Both arguments travel as VARIANT pointers.
        /// </summary>
        [PreserveSig]
        HRESULT Exec([MarshalAs(UnmanagedType.LPStruct)] Guid pguidCmdGroup, int nCmdID, OLECMDEXECOPT nCmdexecopt, ref object pvaIn, ref object pvaOut);
    }
}
