/*
 * A flags enum with no named values; any flag is a cast integer.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum WTS_CACHEFLAGS
    {
    }
}
