namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// The status of a <see cref="StateSyncChange"/>: New until a job takes it, then Started.
    /// </summary>
    public enum ChangeStatus
    {
        New = 0,
        Started,
    }
}
