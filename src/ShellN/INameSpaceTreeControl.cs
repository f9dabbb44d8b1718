using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    /// <summary>
    /// Explorer's navigation pane tree. Its IID is also the service ID it is queried with; no
    /// method is called through it yet.
    /// </summary>
    [ComImport, Guid("028212a3-b627-47e9-8856-c14265554e4f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface INameSpaceTreeControl
    {
    }
}
