/*
 * Bit flags for transfer-source calls; only TSF_NORMAL (zero) is named.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum TRANSFER_SOURCE_FLAGS
    {
        TSF_NORMAL = 0x00000000,
    }
}
