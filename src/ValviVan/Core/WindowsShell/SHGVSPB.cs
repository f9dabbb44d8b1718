using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// SHGVSPB_NONE (zero) is the project's name for no flag.
    /// </summary>
    [Flags]
    public enum SHGVSPB
    {
        SHGVSPB_NONE = 0x00000000,
    }
}
