using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// The GIL_* flags an icon handler receives; GILOUT holds the ones it returns. GIL_NONE is the
    /// project's zero.
    /// </summary>
    [Flags]
    public enum GILIN
    {
        GIL_NONE = 0x0000,
        GIL_FORSHELL = 0x0002,
    }
}
