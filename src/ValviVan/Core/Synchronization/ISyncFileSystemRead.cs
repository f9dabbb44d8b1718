using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// A file system whose entries and content can be read.
    /// </summary>
    public interface ISyncFileSystemRead : ISyncFileSystem
    {
        /// <summary>
        /// Enumerates the children of the entry with <paramref name="parentEntry"/>'s Id, at the options' level.
        /// </summary>
        IEnumerable<StateSyncEntry> EnumerateEntries(SyncContext context, StateSyncEntry parentEntry, SyncEnumerateEntriesOptions options);

        /// <summary>
        /// Copies the entry's content to <paramref name="output"/>.
        /// </summary>
        Task GetEntryContentAsync(SyncContext context, StateSyncEntry entry, Stream output, SyncGetEntryContentOptions options);
    }
}
