using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// SVSI_EDIT includes the SVSI_SELECT bit.
    /// </summary>
    [Flags]
    public enum SVSIF
    {
        SVSI_SELECT = 0x00000001,
        SVSI_EDIT = 0x00000003,
        SVSI_DESELECTOTHERS = 0x00000004,
    }
}
