/*
 * An enum with no named members, so any value needs a cast.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum DFM_CMD
    {
    }
}
