namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// The type of a <see cref="SyncStateProviderEventArgs"/> event raised by a state provider.
    /// </summary>
    public enum SyncStateProviderEventType
    {
    }
}
