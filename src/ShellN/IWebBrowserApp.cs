using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    /// <summary>
    /// Its IID is the service ID of the top-level browser; IWebBrowser2 declares the methods of
    /// this slot range itself.
    /// </summary>
    [ComImport, Guid("0002df05-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    interface IWebBrowserApp
    {
    }
}
