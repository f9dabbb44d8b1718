/*
 * Image list sizes: large, extra-large and jumbo.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum SHIL
    {
        SHIL_LARGE = 0,
        SHIL_EXTRALARGE = 2,
        SHIL_JUMBO = 4,
    }
}
