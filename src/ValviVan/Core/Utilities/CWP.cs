/*
 * ChildWindowFromPointEx flag values; zero skips no child window, the others combine.
 */
using System;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// ChildWindowFromPointEx flags (CWP_*).
    /// </summary>
    [Flags]
    public enum CWP
    {
        CWP_ALL = 0x0000,
        CWP_SKIPINVISIBLE = 0x0001,
        CWP_SKIPDISABLED = 0x0002,
        CWP_SKIPTRANSPARENT = 0x0004,
    }
}
