/*
 * Single member FVST_EMPTYTEXT at zero, which is also what default(FVTEXTTYPE) yields.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum FVTEXTTYPE
    {
        FVST_EMPTYTEXT = 0,
    }
}
