using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum FILETYPEATTRIBUTEFLAGS
    {
        FTA_None = 0x00000000,
    }
}
