/*
 * Enum types take implicit values 0 through 3 in declaration order, so reordering the members
 * changes their numbers.
 */
namespace ValviVan.Core.WindowsPropertySystem
{
    public enum PROPENUMTYPE
    {
        PET_DISCRETEVALUE,
        PET_RANGEDVALUE,
        PET_DEFAULTVALUE,
        PET_ENDRANGE
    }
}
