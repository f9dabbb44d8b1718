/*
 * Exec options; only the zero default is named.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum OLECMDEXECOPT
    {
        OLECMDEXECOPT_DODEFAULT = 0,
    }
}
