using System;

namespace ShellN
{
    /// <summary>
    /// MENUITEMINFO.fMask: which members GetMenuItemInfo retrieves.
    /// </summary>
    [Flags]
    internal enum MIIM
    {
        MIIM_STATE = 0x00000001,
        MIIM_ID = 0x00000002,
        MIIM_SUBMENU = 0x00000004,
        MIIM_DATA = 0x00000020,
        MIIM_STRING = 0x00000040,
        MIIM_BITMAP = 0x00000080,
        MIIM_FTYPE = 0x00000100,
    }
}
