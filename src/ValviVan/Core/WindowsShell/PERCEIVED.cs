/*
 * Perceived type values; the folder value is negative.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum PERCEIVED
    {
        PERCEIVED_TYPE_FOLDER = -1,
        PERCEIVED_TYPE_DOCUMENT = 6,
    }
}
