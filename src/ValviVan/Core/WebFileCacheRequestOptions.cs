namespace ValviVan.Core
{
    /// <summary>
    /// Options of a <see cref="WebFileCache"/> download.
    /// </summary>
    public class WebFileCacheRequestOptions
    {
    }
}
