/*
 * Marked Flags, yet FFFP_EXACTMATCH is 0 and FFFP_NEARESTPARENTMATCH is implicitly 1, so the two
 * form a zero-or-one choice.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum FFFP_MODE
    {
        FFFP_EXACTMATCH = 0,
        FFFP_NEARESTPARENTMATCH,
    }
}
