namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// The content moving state of a <see cref="SyncJob"/>. Done means no content is moving or
    /// waiting, so the job's changes can be applied.
    /// </summary>
    public enum SyncJobMovingState
    {
        Done = 0,
        ContentMoving,
        WaitingForParents,
    }
}
