namespace ValviVan.Core.WindowsShell
{
    public enum FOLDERVIEWMODE
    {
        FVM_AUTO = -1,
        FVM_DETAILS = 4,
    }
}
