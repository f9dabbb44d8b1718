using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// MFS_ENABLED is zero and MFS_GRAYED spans two bits (3).
    /// </summary>
    [Flags]
    public enum MFS
    {
        MFS_ENABLED = 0x00000000,
        MFS_GRAYED = 0x00000003,
        MFS_CHECKED = 0x00000008,
        MFS_HILITE = 0x00000080,
        MFS_DEFAULT = 0x00001000,
    }
}
