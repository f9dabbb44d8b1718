using System;

namespace ValviVan.Core.WindowsShell
{
    [Flags]
    public enum FILE_PLACEHOLDER_OPEN_OPTION
    {
    }
}
