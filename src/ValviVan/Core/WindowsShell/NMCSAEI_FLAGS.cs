/*
 * Flags that choose whether an item is selected or put into edit mode.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum NMCSAEI_FLAGS
    {
        NMCSAEI_SELECT = 0x0000,
        NMCSAEI_EDIT = 0x0001,
    }
}
