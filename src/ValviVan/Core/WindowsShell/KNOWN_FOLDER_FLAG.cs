using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum KNOWN_FOLDER_FLAG
    {
        KF_FLAG_DEFAULT = 0x00000000,
    }
}
