namespace ValviVan.Core.WindowsShell
{
    public enum FILE_PLACEHOLDER_STREAM_HANDLER
    {
    }
}
