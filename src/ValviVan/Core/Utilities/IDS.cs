namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// String table ids of the native proxy DLL, patched per application by <see cref="Client.Patcher"/>.
    /// IDS_PROXYID (108) is the id <see cref="Client.NativeProxy"/> reads back; the proxy's resource script numbers the others around it.
    /// </summary>
    public enum IDS : ushort
    {
        IDS_NAME = 101,
        IDS_DISPLAYNAME = 102,
        IDS_PROGID = 103,
        IDS_LOCATION = 104,
        IDS_ATTRIBUTES = 105,
        IDS_OPTIONS = 106,
        IDS_FILENAME = 107,
        IDS_PROXYID = 108,
        IDS_REFRESHBUTTONTEXT = 109,
        IDS_IPCERRORTEXT = 110,
    }
}
