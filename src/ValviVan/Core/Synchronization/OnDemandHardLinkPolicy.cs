using System;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Whether hard links are allowed on placeholders of a sync root (Windows StorageProviderHardlinkPolicy).
    /// </summary>
    [Flags]
    public enum OnDemandHardLinkPolicy
    {
        None = 0,
        Allowed = 1,
    }
}
