namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// A file system that chooses the temporary file names of uploads to it.
    /// </summary>
    public interface ISyncFileSystemDestination : ISyncFileSystem
    {
        /// <summary>
        /// Returns the file name to upload <paramref name="jobChange"/> under, or null to keep <paramref name="tempFileName"/>.
        /// </summary>
        string GetDestinationUploadFileName(SyncContext context, SyncJobChange jobChange, string tempFileName);
    }
}
