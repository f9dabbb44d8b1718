/*
 * Browser navigation flags; only the zero default is named.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum SBSP
    {
        SBSP_DEFBROWSER = 0x0000,
    }
}
