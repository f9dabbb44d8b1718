namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// How and when placeholder files get hydrated (Windows StorageProviderHydrationPolicy).
    /// </summary>
    public enum OnDemandHydrationPolicy
    {
        Partial = 0,
        Progressive = 1,
        Full = 2,
        AlwaysFull = 3,
    }
}
