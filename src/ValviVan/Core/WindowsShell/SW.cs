/*
 * Show-window commands: hide, show normally, or show.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum SW
    {
        SW_HIDE = 0,
        SW_SHOWNORMAL = 1,
        SW_SHOW = 5,
    }
}
