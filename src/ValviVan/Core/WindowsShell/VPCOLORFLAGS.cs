/*
 * Declares the VPCOLORFLAGS enum with no named values; any value comes from a cast.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum VPCOLORFLAGS
    {
    }
}
