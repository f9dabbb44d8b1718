/*
 * MFT menu item types; MFT_STRING is zero, so HasFlag with it is always true.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum MFT
    {
        MFT_STRING = 0x00000000,
        MFT_RADIOCHECK = 0x00000200,
        MFT_SEPARATOR = 0x00000800,
    }
}
