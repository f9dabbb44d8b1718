using System;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Options of <see cref="FileSystemEntry.EnumerateAllChildren"/>.
    /// </summary>
    [Flags]
    public enum FileSystemEntryEnumerationOptions
    {
        /// <summary>
        /// Depth-first.
        /// </summary>
        None = 0x0,

        /// <summary>
        /// All the children of a directory before its subdirectories' children.
        /// </summary>
        BreadthFirst = 0x1,
    }
}
