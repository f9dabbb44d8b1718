using System;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Flags of a symbolic link reparse point.
    /// </summary>
    [Flags]
    public enum SYMLINK_FLAGS
    {
        SYMLINK_FLAG_NONE = 0x0,
        SYMLINK_FLAG_RELATIVE = 0x1,
    }
}
