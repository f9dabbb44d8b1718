namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// SORT_NONE (zero) is the project's value for no grouping or sorting.
    /// </summary>
    public enum SORTDIRECTION
    {
        SORT_DESCENDING = -1,
        SORT_NONE = 0,
        SORT_ASCENDING = 1,
    }
}
