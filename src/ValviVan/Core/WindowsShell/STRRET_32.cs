using System.Runtime.InteropServices;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// STRRET as laid out in a 32-bit process: uType, then the 260-byte union (pOleStr, uOffset,
    /// cStr), 264 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 264)]
    public struct STRRET_32
    {
        public int uType;
    }
}
