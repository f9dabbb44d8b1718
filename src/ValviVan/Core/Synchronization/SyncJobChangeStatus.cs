namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// The content moving status of a <see cref="StateSyncJobChange"/>. A new job change is New (0).
    /// </summary>
    public enum SyncJobChangeStatus
    {
        New = 0,
        Downloading,
        Downloaded,
        Uploading,
        Uploaded,
    }
}
