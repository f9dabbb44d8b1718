/*
 * Declares IKnownFolderManager, which maps between CSIDL values and known folder ids, lists the
 * ids and opens an IKnownFolder by id.
 */
using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    [ComImport, Guid("8be2d872-86aa-4d47-b776-32cca40c7018"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IKnownFolderManager
    {
        [PreserveSig]
        HRESULT FolderIdFromCsidl(int nCsidl, out Guid pfid);

        [PreserveSig]
        HRESULT FolderIdToCsidl([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, out int pnCsidl);

        /// <summary>
        /// ppKFId comes back as a raw pointer to pCount consecutive Guids, which the caller reads
        /// itself.
        /// </summary>
        [PreserveSig]
        HRESULT GetFolderIds(out IntPtr ppKFId, out int pCount);

        /// <summary>
        /// Fails with E_INVALIDARG when no known folder has this id.
        /// </summary>
        [PreserveSig]
        HRESULT GetFolder([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, out IKnownFolder ppkf);
    }
}
