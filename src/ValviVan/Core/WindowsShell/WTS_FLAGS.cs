/*
 * Flags that Thumbnail.Get passes to the cache; only WTS_NONE (zero) is named.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum WTS_FLAGS
    {
        WTS_NONE = 0x00000000,
    }
}
