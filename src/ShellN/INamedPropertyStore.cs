/*
 * Declares INamedPropertyStore, a property store keyed by string names, whose names are counted
 * with GetNameCount and read by index with GetNameAt.
 */
using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsPropertySystem;

namespace ShellN
{
    [ComImport, Guid("71604b0f-97b0-4764-8577-2f13e98a1422"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface INamedPropertyStore
    {
        /// <summary>
        /// The PropVariant is passed as an in/out class, so the store writes into the caller's
        /// instance.
        /// </summary>
        [PreserveSig]
        HRESULT GetNamedValue([MarshalAs(UnmanagedType.LPWStr)] string pszName, [In, Out, MarshalAs(UnmanagedType.LPStruct)] PropVariant ppropvar);

        [PreserveSig]
        HRESULT SetNamedValue([MarshalAs(UnmanagedType.LPWStr)] string pszName, [In, Out, MarshalAs(UnmanagedType.LPStruct)] PropVariant propvar);

        [PreserveSig]
        HRESULT GetNameCount(out int pdwCount);

        /// <summary>
        /// The name arrives as a BSTR, which marshaling turns into a string.
        /// </summary>
        [PreserveSig]
        HRESULT GetNameAt(int iProp, [MarshalAs(UnmanagedType.BStr)] out string pbstrName);
    }
}
