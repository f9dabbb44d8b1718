namespace ValviVan.Core.WindowsShell
{
    public struct FOLDERSETTINGS
    {
        public FOLDERVIEWMODE ViewMode;
        public FOLDERFLAGS fFlags;
    }
}
