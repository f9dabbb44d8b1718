/*
 * Alpha type enum whose only named value, WTSAT_UNKNOWN, is zero.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum WTS_ALPHATYPE
    {
        WTSAT_UNKNOWN = 0,
    }
}
