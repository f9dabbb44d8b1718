using System.Runtime.InteropServices;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// cbSize must hold the marshaled size; wszName is a fixed 80-character buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CM_COLUMNINFO
    {
        public int cbSize;
        public CM_MASK dwMask;
        public CM_STATE dwState;
        public int uWidth;
        public int uDefaultWidth;
        public int uIdealWidth;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string wszName;
    }
}
