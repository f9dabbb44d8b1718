/*
 * Item-lookup option bits: DOGIF_DEFAULT is zero and the other four are 0x1 through 0x8,
 * combinable with OR.
 */
using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum DATAOBJ_GET_ITEM_FLAGS
    {
        DOGIF_DEFAULT = 0x0000,
        DOGIF_TRAVERSE_LINK = 0x0001,
        DOGIF_NO_HDROP = 0x0002,
        DOGIF_NO_URL = 0x0004,
        DOGIF_ONLY_IF_ONE = 0x0008,
    }
}
