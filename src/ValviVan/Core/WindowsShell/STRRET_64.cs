using System.Runtime.InteropServices;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// STRRET as laid out in a 64-bit process: uType, then the union on an 8-byte boundary,
    /// 272 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 272)]
    public struct STRRET_64
    {
        public int uType;
    }
}
