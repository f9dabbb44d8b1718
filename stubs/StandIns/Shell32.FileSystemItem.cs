// The shell items that the shell's file operation and file dialog stand-ins take and give back: they
// give the shell namespace stand-in's items (Shell32.Namespace.cs) for paths of the file system, and
// read any shell item's path through its own IShellItem::GetDisplayName, so they also take items made
// elsewhere.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace StandIns
{
    public static class Shell32FileSystemItem
    {
        private const int SIGDN_FILESYSPATH = unchecked((int)0x80058000);

        /// <summary>IID_IShellItem as a REFIID, for <see cref="NativeComObject.Give"/>.</summary>
        public static readonly IntPtr IID_IShellItemPointer = Shell32Namespace.IID_IShellItem.Ptr();

        /// <summary>Makes the shell item of a file system path.</summary>
        internal static NativeComObject Create(string path) => Shell32Namespace.Item(Path.GetFullPath(path));

        /// <summary>Reads the file system path of any shell item through its IShellItem::GetDisplayName; null if it has none.</summary>
        public static string PathOf(IntPtr psi)
        {
            if (psi == IntPtr.Zero)
                return null;

            var pname = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                if (NativeCall.Method(psi, 5, (IntPtr)SIGDN_FILESYSPATH, pname) != 0) // GetDisplayName
                    return null;

                var name = Marshal.ReadIntPtr(pname);
                var path = Marshal.PtrToStringUni(name);
                Marshal.FreeCoTaskMem(name);
                return path;
            }
            finally
            {
                Marshal.FreeHGlobal(pname);
            }
        }
    }
}
