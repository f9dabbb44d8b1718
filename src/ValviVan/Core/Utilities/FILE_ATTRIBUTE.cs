namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// File attributes that <see cref="System.IO.FileAttributes"/> doesn't name.
    /// </summary>
    internal enum FILE_ATTRIBUTE
    {
        FILE_ATTRIBUTE_PINNED = 0x00080000,
        FILE_ATTRIBUTE_UNPINNED = 0x00100000,
    }
}
