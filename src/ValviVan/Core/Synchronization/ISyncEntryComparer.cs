namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Compares a state entry with the entry the file system gives for the same id.
    /// </summary>
    public interface ISyncEntryComparer
    {
        bool HasEntryMoved(StateSyncEntry stateEntry, StateSyncEntry fileSystemEntry);
        bool HasEntryChanged(StateSyncEntry stateEntry, StateSyncEntry fileSystemEntry);
        bool HasEntryContentChanged(StateSyncEntry stateEntry, StateSyncEntry fileSystemEntry);
    }
}
