using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum FILEOPENDIALOGOPTIONS
    {
        FOS_PICKFOLDERS = 0x00000020,
        FOS_FORCEFILESYSTEM = 0x00000040,
    }
}
