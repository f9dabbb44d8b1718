namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// The target of a mount point (junction) reparse point.
    /// </summary>
    public class FileSystemMountPoint
    {
        internal FileSystemMountPoint(string substituteName, string printName)
        {
            SubstituteName = substituteName;
            PrintName = printName;
        }

        /// <summary>
        /// The target as the file system resolves it (e.g. \??\C:\target).
        /// </summary>
        public string SubstituteName { get; }

        /// <summary>
        /// The target as shown to users.
        /// </summary>
        public string PrintName { get; }

        public override string ToString() => PrintName ?? SubstituteName;
    }
}
