namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// The protection mode of a sync root's content (Windows StorageProviderProtectionMode).
    /// </summary>
    public enum OnDemandProtectionMode
    {
        Unknown = 0,
        Personal = 1,
    }
}
