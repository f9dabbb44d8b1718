/*
 * BIND_NONE is zero, and the two named bits 1 and 2 can be ORed together to give 3.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum BIND_FLAGS
    {
        BIND_NONE = 0,
        BIND_MAYBOTHERUSER = 1,
        BIND_JUSTTESTEXISTENCE = 2
    }
}
