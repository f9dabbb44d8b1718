using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    /// <summary>
    /// The verb fields hold either a string pointer or a command offset (MAKEINTRESOURCE style);
    /// the W fields are read only when fMask has CMIC_MASK_UNICODE.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CMINVOKECOMMANDINFOEX
    {
        public int cbSize;
        public CMIC_MASK fMask;
        public IntPtr hwnd;
        public IntPtr lpVerb;
        public IntPtr lpParameters;
        public IntPtr lpDirectory;
        public SW nShow;
        public int dwHotKey;
        public IntPtr hIcon;
        public IntPtr lpTitle;
        public IntPtr lpVerbW;
        public IntPtr lpParametersW;
        public IntPtr lpDirectoryW;
        public IntPtr lpTitleW;
        public POINT ptInvoke;
    }
}
