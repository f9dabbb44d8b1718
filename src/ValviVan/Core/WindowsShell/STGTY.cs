/*
 * Storage element types; only STGTY_STREAM, value 2, is named.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum STGTY
    {
        STGTY_STREAM = 2,
    }
}
