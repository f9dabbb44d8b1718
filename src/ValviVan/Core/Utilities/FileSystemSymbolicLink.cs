namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// The target of a symbolic link reparse point.
    /// </summary>
    public class FileSystemSymbolicLink
    {
        internal FileSystemSymbolicLink(string substituteName, string printName, SYMLINK_FLAGS flags)
        {
            SubstituteName = substituteName;
            PrintName = printName;
            Flags = flags;
        }

        /// <summary>
        /// The target as the file system resolves it; relative when <see cref="Flags"/> says so.
        /// </summary>
        public string SubstituteName { get; }

        /// <summary>
        /// The target as shown to users.
        /// </summary>
        public string PrintName { get; }

        public SYMLINK_FLAGS Flags { get; }

        public override string ToString() => PrintName ?? SubstituteName;
    }
}
