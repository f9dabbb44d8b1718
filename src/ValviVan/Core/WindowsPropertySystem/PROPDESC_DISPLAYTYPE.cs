/*
 * Display kinds take implicit values 0 through 4 in declaration order, so reordering the members
 * changes their numbers.
 */
namespace ValviVan.Core.WindowsPropertySystem
{
    public enum PROPDESC_DISPLAYTYPE
    {
        PDDT_STRING,
        PDDT_NUMBER,
        PDDT_BOOLEAN,
        PDDT_DATETIME,
        PDDT_ENUMERATED
    }
}
