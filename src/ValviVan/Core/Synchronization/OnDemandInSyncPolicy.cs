using System;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Which changes clear the in-sync state of placeholders (Windows StorageProviderInSyncPolicy).
    /// </summary>
    [Flags]
    public enum OnDemandInSyncPolicy
    {
        Default = 0,
        FileCreationTime = 0x1,
        DirectoryCreationTime = 0x10,
        FileLastWriteTime = 0x100,
    }
}
