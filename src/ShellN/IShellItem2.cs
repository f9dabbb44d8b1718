using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    /// <summary>
    /// The IShellItem methods are declared again first, because interop does not supply base
    /// interface slots.
    /// </summary>
    [ComImport, Guid("7e9fb0d3-919f-4307-ab2e-9b1860310c93"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItem2 : IShellItem
    {
        [PreserveSig]
        new HRESULT BindToHandler(IBindCtx pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid bhid,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        [PreserveSig]
        new HRESULT GetParent(out IShellItem ppsi);

        [PreserveSig]
        new HRESULT GetDisplayName(SIGDN sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);

        [PreserveSig]
        new HRESULT GetAttributes(SFGAO sfgaoMask, out SFGAO psfgaoAttribs);

        [PreserveSig]
        new HRESULT Compare(IShellItem psi, SICHINTF hint, out int piOrder);

        [PreserveSig]
        HRESULT GetPropertyStore(GETPROPERTYSTOREFLAGS flags, [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    }
}
