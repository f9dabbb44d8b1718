namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// The type of a file system event or sync change. 0 is no event. Values follow the order in
    /// which a state diff is saved, and <see cref="StateEvent"/> sorts by them.
    /// </summary>
    public enum SyncFileSystemEventType
    {
        None = 0,
        Created = 1,
        Moved = 2,
        Changed = 3,
        ContentChanged = 4,
        Deleted = 5,
    }
}
