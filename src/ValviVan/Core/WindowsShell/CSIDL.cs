/*
 * CSIDL folder ids; only the desktop, whose value is zero, is named.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum CSIDL
    {
        CSIDL_DESKTOP = 0x0000,
    }
}
