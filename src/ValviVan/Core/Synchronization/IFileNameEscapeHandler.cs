namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Replaces the built-in escaping of entry names into valid file names, see <see cref="MultiPointSynchronizer.FileNameEscapeHandler"/>.
    /// </summary>
    public interface IFileNameEscapeHandler
    {
        string EscapeReservedName(string reservedName);
        string EscapeInvalidChar(char invalidChar);
        string UnescapeFileName(string fileName);
    }
}
