/*
 * A native rectangle; Width and Height subtract left from right and top from bottom.
 */
namespace ValviVan.Core.WindowsShell
{
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;

        public int Width => right - left;
        public int Height => bottom - top;
    }
}
