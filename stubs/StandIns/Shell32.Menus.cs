// Stands in for the shell's menus over the Linux file system (see Shell32.Namespace.cs).
using System;
using System.Runtime.InteropServices;

namespace StandIns
{
    internal static class Shell32Menus
    {
        public static int UIObject(string folder, string[] children, IntPtr riid, IntPtr ppv)
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            return NativeComObject.E_NOINTERFACE;
        }
    }
}
