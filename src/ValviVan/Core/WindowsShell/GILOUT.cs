using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// The GIL_* flags an icon handler returns; GILIN holds the ones it receives. GIL_NONE is the
    /// project's zero.
    /// </summary>
    [Flags]
    public enum GILOUT
    {
        GIL_NONE = 0x0000,
        GIL_PERCLASS = 0x0004,
        GIL_NOTFILENAME = 0x0008,
        GIL_FORCENOSHIELD = 0x0400,
    }
}
