using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum ILD
    {
        ILD_NORMAL = 0x00000000,
    }
}
