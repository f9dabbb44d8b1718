using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum FOLDERFLAGS
    {
        FWF_NONE = 0x00000000,
        FWF_USESEARCHFOLDER = 0x00010000,
    }
}
