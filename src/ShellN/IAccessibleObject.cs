/*
 * Declares the shell's IAccessibleObject COM interface, whose single method gives an object a
 * wide-string accessible name.
 */
using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    [ComImport, Guid("95a391c5-9ed4-4c28-8401-ab9e06719e11"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAccessibleObject
    {
        [PreserveSig]
        HRESULT SetAccessibleName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
    }
}
