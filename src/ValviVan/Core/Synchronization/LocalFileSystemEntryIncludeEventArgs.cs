using System;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.Synchronization
{

    /// <summary>
    /// Provides data about a routine inclusion requirements check event.
    /// </summary>
    public class LocalFileSystemEntryIncludeEventArgs : EventArgs
    {

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="entry">The examined file system entry.</param>
        /// <exception cref="ArgumentNullException"><paramref name="entry"/> is <c>null</c>.</exception>
        public LocalFileSystemEntryIncludeEventArgs(FileSystemEntry entry)
        {
            // Null is rejected here so that handlers can always read Entry without a check.
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }
            Entry = entry;
            // Entries are included unless a handler sets this to false. With no handlers attached,
            // every entry is kept.
            IsIncluded = true;
        }

        /// <summary>
        /// Gets file system entry being checked.
        /// </summary>
        public FileSystemEntry Entry
        {
            get;
        }

        /// <summary>
        /// Gets or sets the result of the inclusion check of the associated file system entry.
        /// </summary>
        public virtual Boolean IsIncluded
        {
            get; set;
        }
    }
}
