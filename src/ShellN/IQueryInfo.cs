using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    /// <summary>
    /// Info tip handler interface; only its IID is used (shellex registration key).
    /// </summary>
    [ComImport, Guid("00021500-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IQueryInfo
    {
    }
}
