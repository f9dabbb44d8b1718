namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// A file system whose content is local, so it is read and written in place instead of through
    /// temporary downloads.
    /// </summary>
    public interface IDirectContentAccess
    {
        /// <summary>
        /// Writes the job change's content to the entry and sets the entry's Id.
        /// </summary>
        void ApplyContentChange(SyncContext context, StateSyncEntry entry, SyncJobChange jobChange);

        /// <summary>
        /// Returns the local path of the change's content.
        /// </summary>
        string GetSourceDownloadLocalPath(SyncContext context, StateSyncChange change);
    }
}
