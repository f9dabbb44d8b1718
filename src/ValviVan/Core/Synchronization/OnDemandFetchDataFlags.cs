using System;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Flags of a fetch data callback (Windows CF_CALLBACK_FETCH_DATA_FLAGS).
    /// </summary>
    [Flags]
    public enum OnDemandFetchDataFlags
    {
        None = 0,
        Recovery = 1,
        ExplicitHydration = 2,
    }
}
