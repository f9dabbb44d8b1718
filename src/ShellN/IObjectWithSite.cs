/*
 * Declares IObjectWithSite, by which a host gives an object its site as an IUnknown and the object
 * hands it back on request.
 */
using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    [ComImport, Guid("fc4801a3-2ba9-11cf-a229-00aa003d7352"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IObjectWithSite
    {
        [PreserveSig]
        HRESULT SetSite([MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);

        /// <summary>
        /// ppvSite is a raw interface pointer for riid.
        /// </summary>
        [PreserveSig]
        HRESULT GetSite([MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr ppvSite);
    }
}
