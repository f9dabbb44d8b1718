namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// An object a <see cref="SyncContext"/> carries to report the progress of its operation to.
    /// </summary>
    public interface IProgressSink
    {
    }
}
