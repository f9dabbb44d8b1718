using System.Runtime.InteropServices;

namespace ShellN
{
    [StructLayout(LayoutKind.Sequential)]
    public struct tagSIZE
    {
        public int cx;
        public int cy;
    }
}
