using System.IO;
using System.Threading.Tasks;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// The asynchronous form of <see cref="ISyncFileSystemWrite"/>, used when a file system does not
    /// implement the synchronous one.
    /// </summary>
    public interface ISyncFileSystemWriteAsync : ISyncFileSystem
    {
        Task GetOrCreateEntryAsync(SyncContext context, StateSyncEntry entry, SyncGetEntryOptions options);
        Task UpdateEntryAsync(SyncContext context, StateSyncEntry entry, SyncUpdateEntryOptions options);
        Task DeleteEntryAsync(SyncContext context, StateSyncEntry entry, SyncDeleteEntryOptions options);
        Task SetEntryContentAsync(SyncContext context, StateSyncEntry entry, Stream input, SyncSetEntryContentOptions options);
    }
}
