namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Receives the sync changes an <see cref="EndPointSynchronizer"/> detects.
    /// </summary>
    public interface ISyncEventsSink
    {
        void OnChange(StateSyncChange change);
    }
}
