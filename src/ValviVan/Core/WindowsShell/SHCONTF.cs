/*
 * Enumeration flags that choose folders, non-folders, hidden and super-hidden items, and flat
 * lists.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum SHCONTF
    {
        SHCONTF_FOLDERS = 0x00000020,
        SHCONTF_NONFOLDERS = 0x00000040,
        SHCONTF_INCLUDEHIDDEN = 0x00000080,
        SHCONTF_FLATLIST = 0x00004000,
        SHCONTF_INCLUDESUPERHIDDEN = 0x00010000,
    }
}
