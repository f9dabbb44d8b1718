namespace ValviVan.Core
{
    /// <summary>
    /// The root folder of a <see cref="ShellFolderServer"/>, as returned by its GetRootFolder method.
    /// </summary>
    public class RootShellFolder : ShellFolder
    {
        public RootShellFolder(ShellItemIdList idList) : base(idList) { }
    }
}
