using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// OLECMDF_NOTSUPPORTED (zero, no bit set) is the project's name for a command the target does
    /// not support.
    /// </summary>
    [Flags]
    public enum OLECMDF
    {
        OLECMDF_NOTSUPPORTED = 0x00000000,
        OLECMDF_SUPPORTED = 0x00000001,
        OLECMDF_ENABLED = 0x00000002,
    }
}
