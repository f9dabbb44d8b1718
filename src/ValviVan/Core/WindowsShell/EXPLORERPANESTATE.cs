/*
 * The low bits 0x1 and 0x2 sit apart from the high bits 0x10000 and 0x20000, so a value from each
 * group can be ORed together.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum EXPLORERPANESTATE
    {
        EPS_DONTCARE = 0x00000000,
        EPS_DEFAULT_ON = 0x00000001,
        EPS_DEFAULT_OFF = 0x00000002,
        EPS_INITIALSTATE = 0x00010000,
        EPS_FORCE = 0x00020000,
    }
}
