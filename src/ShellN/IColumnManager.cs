/*
 * Declares the IColumnManager COM interface, through which a view's columns, keyed by property,
 * are read, counted, listed and set; each method returns its HRESULT instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsPropertySystem;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    [ComImport, Guid("d8ec27bb-3f3b-4042-b10a-4acfd924d453"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IColumnManager
    {
        [PreserveSig]
        HRESULT SetColumnInfo(ref PropertyKey propkey, ref CM_COLUMNINFO pcmci);

        [PreserveSig]
        HRESULT GetColumnInfo(ref PropertyKey propkey, ref CM_COLUMNINFO pcmci);

        [PreserveSig]
        HRESULT GetColumnCount(CM_ENUM_FLAGS dwFlags, out int puCount);

        /// <summary>
        /// cColumns gives the marshaler the length of rgkeyOrder, so the array must hold that many
        /// keys; GetColumnCount with the same flags gives a fitting count.
        /// </summary>
        [PreserveSig]
        HRESULT GetColumns(CM_ENUM_FLAGS dwFlags, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] PropertyKey[] rgkeyOrder, int cColumns);

        /// <summary>
        /// SizeParamIndex 1 makes cVisible the number of keys marshaled, so only the first cVisible
        /// entries of rgkeyOrder are passed.
        /// </summary>
        [PreserveSig]
        HRESULT SetColumns([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] PropertyKey[] rgkeyOrder, int cVisible);
    }
}
