using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    /// <summary>
    /// Quality-of-service recorder handed to IFilePlaceholder; only passed through, never called.
    /// Its IID is not in the public SDK headers, so it carries no ComImport.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IQosRecorder
    {
    }
}
