/*
 * Two named negative width values, -1 and -2. The enum is not a flags type, so the values are not
 * combined.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum CM_SET_WIDTH_VALUE
    {
        CM_WIDTH_USEDEFAULT = -1,
        CM_WIDTH_AUTOSIZE = -2
    }
}
