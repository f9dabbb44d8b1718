namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// A capability an <see cref="ISyncFileSystem"/> reports through <see cref="ISyncFileSystem.HasCapability(SyncFileSystemCapability)"/>.
    /// </summary>
    public enum SyncFileSystemCapability
    {
        Events,
        EntryCreation,
        EntryDeletion,
        EntryUpdate,
        Content,
        GetPartialContent,
        SetPartialContent,
        OnDemandContent,
        TempFiles,
        IncrementalSync,
        ExtendedData,
        AllChildrenEnumeration,
    }
}
