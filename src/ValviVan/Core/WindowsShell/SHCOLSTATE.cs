/*
 * Column state flags; SHCOLSTATE_DEFAULT is zero, so HasFlag with it is always true.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum SHCOLSTATE
    {
        SHCOLSTATE_DEFAULT = 0x00000000,
        SHCOLSTATE_ONBYDEFAULT = 0x00000010,
        SHCOLSTATE_HIDDEN = 0x00000100,
    }
}
