using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// The low byte is a type (IDLIST, DWORD, PATHW), not a set of bits; FLUSH is a real flag.
    /// </summary>
    [Flags]
    public enum SHCNF
    {
        SHCNF_IDLIST = 0x0000,
        SHCNF_DWORD = 0x0003,
        SHCNF_PATHW = 0x0005,
        SHCNF_FLUSH = 0x1000,
    }
}
