using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    [ComImport, Guid("196bf9a5-b346-4ef0-aa1e-5dcdb76768b1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPreviewHandlerVisuals
    {
        /// <summary>
        /// The color is a COLORREF (0x00BBGGRR).
        /// </summary>
        [PreserveSig]
        HRESULT SetBackgroundColor(int color);

        [PreserveSig]
        HRESULT SetFont(ref LOGFONT plf);

        [PreserveSig]
        HRESULT SetTextColor(int color);
    }
}
