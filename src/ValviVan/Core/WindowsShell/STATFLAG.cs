/*
 * Stat flags; STATFLAG_NONAME, value 1, asks that the name be left out.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum STATFLAG
    {
        STATFLAG_NONAME = 1,
    }
}
