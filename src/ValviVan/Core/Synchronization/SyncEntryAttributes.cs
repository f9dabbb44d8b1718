using System;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// The attributes a <see cref="StateSyncEntry"/> carries across end points.
    /// </summary>
    [Flags]
    public enum SyncEntryAttributes
    {
        None = 0,
        Directory = 1,
        Hidden = 2,
    }
}
