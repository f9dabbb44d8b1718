/*
 * Item comparison hints; only the zero display hint is named.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum SICHINTF
    {
        SICHINT_DISPLAY = 0x00000000,
    }
}
