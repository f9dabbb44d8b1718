/*
 * Declares IEnumShellItems with a Next whose rgelt is a single out IShellItem, so each call can
 * return one item.
 */
using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    [ComImport, Guid("70629033-e363-4a28-a567-0db78006e6d7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IEnumShellItems
    {
        [PreserveSig]
        HRESULT Next(int celt, out IShellItem rgelt, out int pceltFetched);
    }
}
