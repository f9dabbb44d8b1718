namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// The status of a <see cref="StateSyncDownload"/>.
    /// </summary>
    public enum DownloadStatus
    {
        Downloading,
        Downloaded,
    }
}
