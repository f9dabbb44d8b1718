namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// The result of applying a job change to an end point.
    /// </summary>
    public enum ApplyChangeStatus
    {
        Success,
        Retry,
        Failure,
    }
}
