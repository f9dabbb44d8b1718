using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// OFASI_NONE and OFASI_OPENFOLDER are the project's; OFASI_OPENFOLDER opens a single item as
    /// the folder itself and is not an SDK bit.
    /// </summary>
    [Flags]
    public enum OFASI
    {
        OFASI_NONE = 0x00000000,
        OFASI_OPENFOLDER = 0x20000000,
    }
}
