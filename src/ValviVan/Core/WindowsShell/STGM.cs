using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// STGM_DIRECT and STGM_READ are both zero, so HasFlag with either is always true.
    /// </summary>
    [Flags]
    public enum STGM
    {
        STGM_DIRECT = 0x00000000,
        STGM_READ = 0x00000000,
        STGM_WRITE = 0x00000001,
        STGM_READWRITE = 0x00000002,
        STGM_SHARE_EXCLUSIVE = 0x00000010,
        STGM_SHARE_DENY_WRITE = 0x00000020,
        STGM_SHARE_DENY_READ = 0x00000030,
        STGM_CREATE = 0x00001000,
    }
}
