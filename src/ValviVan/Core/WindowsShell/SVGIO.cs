/*
 * SVGIO flags, backed by uint so the high-bit view-order flag fits.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum SVGIO : uint
    {
        SVGIO_SELECTION = 0x00000001,
        SVGIO_ALLVIEW = 0x00000002,
        SVGIO_FLAG_VIEWORDER = 0x80000000,
    }
}
