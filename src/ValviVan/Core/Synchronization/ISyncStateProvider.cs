using System;
using System.Collections.Generic;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Stores the synchronization state: the entries of each end point, the changes they raise, the
    /// jobs and job changes that apply them and the content downloads. Transactions are named and
    /// may nest; ending a name that is not open does nothing.
    /// </summary>
    public interface ISyncStateProvider
    {
        /// <summary>
        /// Runs the command named by the "command" property; "filepath" returns the store's file path or null.
        /// </summary>
        object ExecuteCommand(IDictionary<string, object> properties);

        void AddEndPoint(EndPointSynchronizer endPoint, EndPointSynchronizerOptions options);
        void RemoveEndPoint(EndPointSynchronizer endPoint, EndPointSynchronizerOptions options);

        void BeginTransaction(string name);
        void CommitTransaction(string name);
        void RollbackTransaction(string name);

        /// <summary>
        /// Enumerates the end point's entries under <paramref name="parentId"/> at the options' level, or all its entries when parentId is null.
        /// </summary>
        IEnumerable<StateSyncEntry> EnumerateEntries(EndPointSynchronizer endPoint, string parentId, SyncEnumerateEntriesOptions options = null);
        StateSyncEntry GetEntry(EndPointSynchronizer endPoint, string id);

        /// <summary>
        /// Gets the entry at a path relative to the end point's root, file names compared ignoring case.
        /// </summary>
        StateSyncEntry GetEntryByFilePath(EndPointSynchronizer endPoint, string filePath);

        /// <summary>
        /// Gets the path of an entry relative to the end point's root ("" for the root), or null when its parent chain is not known.
        /// </summary>
        string GetEntryFilePath(EndPointSynchronizer endPoint, string id);
        void SaveEntry(EndPointSynchronizer endPoint, StateSyncEntry entry);
        void DeleteEntries(EndPointSynchronizer endPoint, string id);

        /// <summary>
        /// Enumerates the changes whose status is <see cref="ChangeStatus.New"/>.
        /// </summary>
        IEnumerable<StateSyncChange> EnumerateChanges();
        StateSyncChange GetChange(long id);

        /// <summary>
        /// Saves a change; a change with Id 0 is added and gets a new Id.
        /// </summary>
        void SaveChange(StateSyncChange change);

        /// <summary>
        /// Deletes the change with this id (0 for any) and this status (null for any).
        /// </summary>
        void DeleteChanges(long id, ChangeStatus? status = null);

        IEnumerable<StateSyncJob> EnumerateJobs();
        void SaveJob(StateSyncJob job);

        /// <summary>
        /// Deletes a job and its job changes.
        /// </summary>
        void DeleteJobs(Guid id);

        IEnumerable<StateSyncJobChange> EnumerateJobChanges(Guid jobId);
        void SaveJobChange(StateSyncJobChange jobChange);
        void DeleteJobChanges(Guid jobId, long changeId);

        /// <summary>
        /// Enumerates the downloads of this change (0 for any) with this status (null for any).
        /// </summary>
        IEnumerable<StateSyncDownload> EnumerateDownloads(long changeId = 0, DownloadStatus? status = null);
        void SaveDownload(StateSyncDownload download);
        void DeleteDownloads(long changeId);
    }
}
