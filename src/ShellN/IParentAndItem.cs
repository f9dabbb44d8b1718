using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    [ComImport, Guid("b3a4b685-b685-4805-99d9-5dead2873236"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IParentAndItem
    {
        [PreserveSig]
        HRESULT SetParentAndItem(IntPtr pidlParent, IShellFolder psf, IntPtr pidlChild);

        /// <summary>
        /// ppidlParent may be IntPtr.Zero when the parent's absolute PIDL is not wanted. The child
        /// PIDL belongs to the caller.
        /// </summary>
        [PreserveSig]
        HRESULT GetParentAndItem(IntPtr ppidlParent, out IShellFolder ppsf, out IntPtr ppidlChild);
    }
}
