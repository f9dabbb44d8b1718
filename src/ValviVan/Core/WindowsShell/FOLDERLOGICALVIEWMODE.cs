namespace ValviVan.Core.WindowsShell
{
    public enum FOLDERLOGICALVIEWMODE
    {
        FLVM_FIRST = 1,
    }
}
