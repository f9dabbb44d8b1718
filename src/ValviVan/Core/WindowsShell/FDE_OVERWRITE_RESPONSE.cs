/*
 * Three response codes with implicit values 0, 1 and 2. FDEOR_DEFAULT is also the zero value of
 * the type.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum FDE_OVERWRITE_RESPONSE
    {
        FDEOR_DEFAULT,
        FDEOR_ACCEPT,
        FDEOR_REFUSE,
    }
}
