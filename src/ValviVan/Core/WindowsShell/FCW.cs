/*
 * Distinct selector codes, not flags. FCW_TREE is 3, which equals FCW_STATUS ORed with
 * FCW_TOOLBAR.
 */
namespace ValviVan.Core.WindowsShell
{
    public enum FCW
    {
        FCW_STATUS = 0x00000001,
        FCW_TOOLBAR = 0x00000002,
        FCW_TREE = 0x00000003,
        FCW_INTERNETBAR = 0x00000006,
        FCW_PROGRESS = 0x00000008,
    }
}
