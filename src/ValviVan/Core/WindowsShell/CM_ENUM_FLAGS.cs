/*
 * Flags that choose whether all columns or only visible ones are enumerated.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum CM_ENUM_FLAGS
    {
        CM_ENUM_ALL = 0x00000001,
        CM_ENUM_VISIBLE = 0x00000002,
    }
}
