using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// SHCIDS_NONE (zero) is the project's name for a plain comparison on column 0.
    /// </summary>
    [Flags]
    public enum SHCIDS : uint
    {
        SHCIDS_NONE = 0x00000000,
        SHCIDS_ALLFIELDS = 0x80000000,
    }
}
