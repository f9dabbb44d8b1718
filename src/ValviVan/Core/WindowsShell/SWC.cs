/*
 * Shell window class values; only SWC_DESKTOP, value 8, is named.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum SWC
    {
        SWC_DESKTOP = 0x00000008,
    }
}
