/*
 * Three response codes with implicit values 0, 1 and 2. FDESVR_DEFAULT is also the zero value of
 * the type.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum FDE_SHAREVIOLATION_RESPONSE
    {
        FDESVR_DEFAULT,
        FDESVR_ACCEPT,
        FDESVR_REFUSE,
    }
}
