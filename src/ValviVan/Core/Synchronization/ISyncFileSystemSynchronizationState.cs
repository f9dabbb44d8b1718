namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// A file system that knows itself whether a path is synchronized.
    /// </summary>
    public interface ISyncFileSystemSynchronizationState : ISyncFileSystem
    {
        /// <summary>
        /// Returns whether the sync relative path is synchronized, or null when unknown.
        /// </summary>
        bool? IsSynchronized(string localRelativePath);
    }
}
