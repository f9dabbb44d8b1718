/*
 * Seven single-bit flags from 0x1 to 0x40, each double the last. ORing all of them gives 0x7F, and
 * no member names the zero value.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags()]
    public enum CDB2GVF
    {
        CDB2GVF_SHOWALLFILES = 0x00000001,
        CDB2GVF_ISFILESAVE = 0x00000002,
        CDB2GVF_ALLOWPREVIEWPANE = 0x00000004,
        CDB2GVF_NOSELECTVERB = 0x00000008,
        CDB2GVF_NOINCLUDEITEM = 0x00000010,
        CDB2GVF_ISFOLDERPICKER = 0x00000020,
        CDB2GVF_ADDSHIELD = 0x00000040,
    }
}
