namespace ValviVan.Core
{
    /// <summary>
    /// An empty <see cref="ShellFolder"/> used as a root folder.
    /// </summary>
    internal class EmptyRootShellFolder : ShellFolder
    {
        /// <summary>
        /// Adds nothing to ShellFolder and only passes idList to the base.
        /// </summary>
        public EmptyRootShellFolder(ShellItemIdList idList) : base(idList) { }
    }
}
