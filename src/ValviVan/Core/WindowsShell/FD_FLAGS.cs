/*
 * The FD_* bits of FILEDESCRIPTOR.dwFlags. FILEDESCRIPTOR.Create sets one bit per supplied value,
 * plus FD_UNICODE.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum FD_FLAGS : uint
    {
        FD_ATTRIBUTES = 0x00000004,
        FD_CREATETIME = 0x00000008,
        FD_ACCESSTIME = 0x00000010,
        FD_WRITESTIME = 0x00000020,
        FD_FILESIZE = 0x00000040,
        FD_UNICODE = 0x80000000,
    }
}
