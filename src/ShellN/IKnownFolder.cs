/*
 * Declares IKnownFolder, the interface of a single known folder; every method keeps its native
 * HRESULT, and flags, category and redirection capabilities travel as plain ints.
 */
using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    [ComImport, Guid("3aa7af7e-9b36-420c-a8e3-f77d4674a488"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IKnownFolder
    {
        [PreserveSig]
        HRESULT GetId(out Guid pkfid);

        [PreserveSig]
        HRESULT GetCategory(out int pCategory);

        /// <summary>
        /// riid goes as a pointer to the Guid, and ppv comes back as an IUnknown object, to be cast
        /// to the interface that was asked for.
        /// </summary>
        [PreserveSig]
        HRESULT GetShellItem(int dwFlags, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        /// <summary>
        /// ppszPath is a raw pointer to storage for a string pointer, so the caller supplies that
        /// storage and reads the path from it itself.
        /// </summary>
        [PreserveSig]
        HRESULT GetPath(int dwFlags, IntPtr ppszPath);

        [PreserveSig]
        HRESULT SetPath(int dwFlags, [MarshalAs(UnmanagedType.LPWStr)] string pszPath);

        /// <summary>
        /// The PIDL comes back as a raw pointer and is not marshaled.
        /// </summary>
        [PreserveSig]
        HRESULT GetIDList(int dwFlags, out IntPtr ppidl);

        [PreserveSig]
        HRESULT GetFolderType(out Guid pftid);

        [PreserveSig]
        HRESULT GetRedirectionCapabilities(out int pCapabilities);

        /// <summary>
        /// pKFD points to a KNOWNFOLDER_DEFINITION whose string fields the caller frees with
        /// CoTaskMemFree.
        /// </summary>
        [PreserveSig]
        HRESULT GetFolderDefinition(IntPtr pKFD);
    }
}
