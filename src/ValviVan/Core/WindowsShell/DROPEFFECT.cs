/*
 * The values 0, 1, 2 and 4 are distinct bits, but without Flags a combined value such as 3 prints
 * as a number.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum DROPEFFECT
    {
        DROPEFFECT_NONE = 0,
        DROPEFFECT_COPY = 1,
        DROPEFFECT_MOVE = 2,
        DROPEFFECT_LINK = 4,
    }
}
