using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// Uri_CREATE_NONE (zero) is the project's name for no flag.
    /// </summary>
    [Flags]
    public enum URI_CREATE_FLAGS
    {
        Uri_CREATE_NONE = 0x00000000,
    }
}
