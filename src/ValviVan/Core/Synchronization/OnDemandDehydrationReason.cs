namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Why a placeholder was last dehydrated (Windows CF_CALLBACK_DEHYDRATION_REASON).
    /// </summary>
    public enum OnDemandDehydrationReason
    {
        None = 0,
        UserManual = 1,
        SystemLowSpace = 2,
        SystemInactivity = 3,
        SystemOsUpgrade = 4,
    }
}
