/*
 * Find-window flags; only SWFO_NEEDDISPATCH, value 1, is named.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum SWFO
    {
        SWFO_NEEDDISPATCH = 0x00000001,
    }
}
