/*
 * Pairs a property key with the direction its column is sorted in.
 */
using ValviVan.Core.WindowsPropertySystem;

namespace ValviVan.Core.WindowsShell
{
    public struct SORTCOLUMN
    {
        public PropertyKey propkey;
        public SORTDIRECTION direction;
    }
}
