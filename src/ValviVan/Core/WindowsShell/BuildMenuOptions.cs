/*
 * Menu-building option bits: None is zero, and the other three are bits 0, 1 and 2, combinable
 * with OR.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum BuildMenuOptions
    {
        None = 0,
        IncludeBitmaps = 1 << 0,
        DontIncludeTopMenuItem = 1 << 1,
        ThrowOnWM_INITMENUPOPUPFailures = 1 << 2
    }
}
