using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum SVGIO : uint
    {
        SVGIO_FLAG_VIEWORDER = 0x80000000,
    }
}
