namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// A file system told of the jobs and changes saved for it; a Saving method returning false stops the save.
    /// </summary>
    public interface ISyncFileSystemSynchronizationEventsSink : ISyncFileSystem
    {
        bool OnSavingJob(StateSyncJob job);
        void OnSavedJob(StateSyncJob job);
        bool OnSavingChange(StateSyncChange change, StateEvent stateEvent);
        void OnSavedChange(StateSyncChange change, StateEvent stateEvent);
    }
}
