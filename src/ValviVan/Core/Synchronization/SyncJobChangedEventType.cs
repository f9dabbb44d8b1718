namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// What happened to a job in a <see cref="MultiPointSynchronizer.JobChanged"/> event.
    /// </summary>
    public enum SyncJobChangedEventType
    {
        Run,
        StateChanged,
        Deleting,
        Deleted,
    }
}
