/*
 * Sort descriptions take implicit values 0 through 4 in declaration order, so inserting or
 * reordering members shifts their numbers.
 */
namespace ValviVan.Core.WindowsPropertySystem
{
    public enum PROPDESC_SORTDESCRIPTION
    {
        PDSD_GENERAL,
        PDSD_A_Z,
        PDSD_LOWEST_HIGHEST,
        PDSD_SMALLEST_BIGGEST,
        PDSD_OLDEST_NEWEST
    }
}
