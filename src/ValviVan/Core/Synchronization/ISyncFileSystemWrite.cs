using System.IO;
using System.Threading.Tasks;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// A file system whose entries and content can be written. Implementations set the entry's Id
    /// of what they find or create.
    /// </summary>
    public interface ISyncFileSystemWrite : ISyncFileSystem
    {
        void GetOrCreateEntry(SyncContext context, StateSyncEntry entry, SyncGetEntryOptions options);
        void UpdateEntry(SyncContext context, StateSyncEntry entry, SyncUpdateEntryOptions options);
        void DeleteEntry(SyncContext context, StateSyncEntry entry, SyncDeleteEntryOptions options);
        Task SetEntryContentAsync(SyncContext context, StateSyncEntry entry, Stream input, SyncSetEntryContentOptions options);
    }
}
