/*
 * A two-int point whose sequential layout matches the native POINT.
 */
namespace ValviVan.Core.WindowsShell
{
    public struct POINT
    {
        public int x;
        public int y;
    }
}
