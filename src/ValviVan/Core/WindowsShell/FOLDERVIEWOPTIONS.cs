using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum FOLDERVIEWOPTIONS
    {
        FVO_DEFAULT = 0x00000000,
    }
}
