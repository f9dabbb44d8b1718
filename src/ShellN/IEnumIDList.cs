using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    [ComImport, Guid("000214f2-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IEnumIDList
    {
        /// <summary>
        /// Returns S_FALSE when fewer than celt items remain. The child PIDLs belong to the caller.
        /// </summary>
        [PreserveSig]
        HRESULT Next(int celt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] rgelt, IntPtr pceltFetched);
    }
}
