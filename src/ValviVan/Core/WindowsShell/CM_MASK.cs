/*
 * Bits of CM_COLUMNINFO.dwMask that say which of its width, name and state fields count.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum CM_MASK
    {
        CM_MASK_WIDTH = 0x00000001,
        CM_MASK_DEFAULTWIDTH = 0x00000002,
        CM_MASK_IDEALWIDTH = 0x00000004,
        CM_MASK_NAME = 0x00000008,
        CM_MASK_STATE = 0x00000010,
    }
}
