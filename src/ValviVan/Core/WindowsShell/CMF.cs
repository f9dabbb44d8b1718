/*
 * CMF context-menu flags; CMF_RESERVED covers the upper sixteen bits.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum CMF : uint
    {
        CMF_NORMAL = 0x00000000,
        CMF_EXTENDEDVERBS = 0x00000100,
        CMF_RESERVED = 0xFFFF0000,
    }
}
