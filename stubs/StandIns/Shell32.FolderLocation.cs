// Stands in for shell32's SHGetFolderLocation for the one folder that has no place on disk here:
// the Desktop, root of the shell namespace, whose id list is the empty list (only the two-byte
// terminator), given in memory of the COM task allocator as Windows does. Other folders are not
// known here and fail with E_INVALIDARG.
using System;
using System.Runtime.InteropServices;

namespace StandIns
{
    [StandInFor("shell32")]
    internal static class Shell32FolderLocation
    {
        private const int S_OK = 0;
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int CSIDL_DESKTOP = 0;
        private const int CSIDL_FLAG_MASK = 0xFF00; // CSIDL_FLAG_CREATE and the like

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int SHGetFolderLocationFn(IntPtr hwnd, int csidl, IntPtr hToken, int dwReserved, out IntPtr ppidl);

        private static readonly SHGetFolderLocationFn SHGetFolderLocation = (IntPtr hwnd, int csidl, IntPtr hToken, int dwReserved, out IntPtr ppidl) =>
        {
            ppidl = IntPtr.Zero;
            if ((csidl & ~CSIDL_FLAG_MASK) != CSIDL_DESKTOP)
                return E_INVALIDARG;

            ppidl = Marshal.AllocCoTaskMem(2);
            Marshal.WriteInt16(ppidl, 0);
            return S_OK;
        };
    }
}
