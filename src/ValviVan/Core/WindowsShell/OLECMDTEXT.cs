using System.Runtime.InteropServices;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// Only the first character of rgwz is declared; the native text buffer extends past the
    /// struct, cwBuf characters long.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OLECMDTEXT
    {
        public OLECMDTEXTF cmdtextf;
        public int cwActual;
        public int cwBuf;
        public char rgwz;
    }
}
