/*
 * Display name flags; SHGDN_NORMAL is zero, and the others combine to pick the form.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum SHGDNF
    {
        SHGDN_NORMAL = 0x0000,
        SHGDN_INFOLDER = 0x0001,
        SHGDN_FOREDITING = 0x1000,
        SHGDN_FORADDRESSBAR = 0x4000,
        SHGDN_FORPARSING = 0x8000,
    }
}
