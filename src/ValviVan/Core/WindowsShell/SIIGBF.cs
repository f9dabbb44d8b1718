/*
 * Image flags; SIIGBF_RESIZETOFIT is zero, so HasFlag with it is always true.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum SIIGBF
    {
        SIIGBF_RESIZETOFIT = 0x00000000,
    }
}
