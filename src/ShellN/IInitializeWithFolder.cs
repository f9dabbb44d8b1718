using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    /// <summary>
    /// Initializes a shell item object from a shell folder. Its IID is not in the public SDK
    /// headers, so it carries no ComImport: a native object that doesn't expose it fails the cast.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IInitializeWithFolder
    {
        [PreserveSig]
        HRESULT Initialize(IShellFolder psf);
    }
}
