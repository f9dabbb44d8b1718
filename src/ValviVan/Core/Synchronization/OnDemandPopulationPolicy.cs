namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// How directories of a sync root get populated (Windows StorageProviderPopulationPolicy).
    /// </summary>
    public enum OnDemandPopulationPolicy
    {
        Full = 1,
        AlwaysFull = 2,
    }
}
