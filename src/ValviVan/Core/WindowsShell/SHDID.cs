namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// SHDID_UNKNOWN (zero) is the project's value for a missing or unreadable DescriptionID.
    /// </summary>
    public enum SHDID
    {
        SHDID_UNKNOWN = 0,
    }
}
