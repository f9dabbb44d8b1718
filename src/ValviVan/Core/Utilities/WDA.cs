namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Window display affinities (WDA_*).
    /// </summary>
    public enum WDA
    {
        WDA_NONE = 0x00000000,
        WDA_MONITOR = 0x00000001,
        WDA_EXCLUDEFROMCAPTURE = 0x00000011,
    }
}
