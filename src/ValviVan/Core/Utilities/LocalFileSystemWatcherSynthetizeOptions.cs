using System;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Events that <see cref="LocalFileSystemWatcher"/> synthesizes from the raw ones.
    /// </summary>
    [Flags]
    public enum LocalFileSystemWatcherSynthetizeOptions
    {
        None = 0x0,

        /// <summary>
        /// A deletion followed by a creation of the same file id becomes a rename.
        /// </summary>
        CutAndPasteToRename = 0x1,

        /// <summary>
        /// A created folder also raises a creation for each of its descendants.
        /// </summary>
        CreateFolderWithChildren = 0x2,

        All = CutAndPasteToRename | CreateFolderWithChildren,
    }
}
