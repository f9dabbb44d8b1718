using System;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Modifiers of the hydration policy (Windows StorageProviderHydrationPolicyModifier).
    /// </summary>
    [Flags]
    public enum OnDemandHydrationPolicyModifier
    {
        None = 0,
        AutoDehydrationAllowed = 4,
    }
}
