namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// How deep an entries enumeration goes: the direct children (default) or all descendants.
    /// </summary>
    public enum EnumerationLevel
    {
        Children = 0,
        AllChildren,
    }
}
