using System;
using System.Runtime.InteropServices;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// The times are FILETIME values held as 64-bit integers; every one of them sits on an 8-byte
    /// boundary, so the native layout is kept.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STATSTG
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwcsName;
        public STGTY type;
        public long cbSize;
        public long mtime;
        public long ctime;
        public long atime;
        public STGM grfMode;
        public int grfLocksSupported;
        public Guid clsid;
        public int grfStateBits;
        public int reserved;
    }
}
