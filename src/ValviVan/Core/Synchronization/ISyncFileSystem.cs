namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// A file system synchronized by an <see cref="EndPointSynchronizer"/>. What it can do beyond
    /// this is found by casting it to the other ISyncFileSystem* interfaces.
    /// </summary>
    public interface ISyncFileSystem
    {
        /// <summary>
        /// Gets the id of the root entry; entries directly under the root have it as parent id.
        /// </summary>
        string RootId { get; }

        /// <summary>
        /// Gets or sets the end point synchronizer; set when the file system is added to a <see cref="MultiPointSynchronizer"/>.
        /// </summary>
        EndPointSynchronizer EndPointSynchronizer { get; set; }

        bool HasCapability(SyncFileSystemCapability capability);
    }
}
