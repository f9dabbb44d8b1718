using System;
using System.IO;
using System.Threading;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    /// <summary>
    /// Represents shell content that is downloaded and read through a web file cache.
    /// </summary>
    public class WebCacheShellContent : ShellContent, IDisposable
    {
        /// <summary>
        /// Created once per instance in the constructor; all downloads and file metadata go through
        /// it.
        /// </summary>
        private readonly WebFileCache _cache;
        /// <summary>
        /// Local path returned by the cache, known only after the first GetStream call.
        /// </summary>
        private string _filePath;
        /// <summary>
        /// Opened lazily by GetStream and kept open until Dispose, so later reads and seeks
        /// continue from the same position.
        /// </summary>
        private FileStream _stream;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebCacheShellContent"/> class.
        /// </summary>
        /// <param name="cache">The cache.</param>
        /// <param name="url">The URL.</param>
        /// <param name="downloadOptions">The download options.</param>
        /// <exception cref="System.ArgumentNullException">cache</exception>
        public WebCacheShellContent(WebFileCache cache, string url, WebFileCacheRequestOptions downloadOptions = null)
        {
            // Only the cache is checked; a null url is stored as is and only reaches the cache on
            // the first access.
            if (cache == null)
            {
                throw new ArgumentNullException(nameof(cache));
            }
            _cache = cache;
            Url = url;
            DownloadOptions = downloadOptions;
        }

        /// <summary>
        /// Gets the URL.
        /// </summary>
        /// <value>The URL.</value>
        public string Url { get; }

        /// <summary>
        /// Gets or sets the options passed this instance to the <see cref="DownloadOptions"/>.
        /// </summary>
        /// <value>The options.</value>
        public WebFileCacheRequestOptions DownloadOptions { get; set; }

        /// <summary>
        /// Gets the last write time.
        /// </summary>
        /// <value>The last write time.</value>
        public override DateTime LastWriteTime
        {
            get
            {
                // Forces the download first so the cache has information about this URL; the
                // returned stream is not needed here.
                GetStream(); 
                var downloadedInfo = _cache.GetDownloadedFileInfo(Url);
                if (downloadedInfo != null)
                {
                    return downloadedInfo.LastModified;
                }
                // MinValue is the fallback when the cache has no information for the URL.
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Gets the last access time.
        /// </summary>
        /// <value>The last access time.</value>
        public override DateTime LastAccessTime
        {
            get
            {
                // The download must have happened for _filePath to be set.
                GetStream(); 
                if (_filePath != null && IOUtilities.FileExists(_filePath))
                {
                    var fileInfo = new FileInfo(_filePath);
                    return fileInfo.LastAccessTime;
                }
                // MinValue when the download gave no path or the file no longer exists.
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Gets the creation time.
        /// </summary>
        /// <value>The creation time.</value>
        public override DateTime CreationTime => LastWriteTime;

        /// <summary>
        /// Gets the length.
        /// </summary>
        /// <value>The length.</value>
        public override long Length
        {
            get
            {
                // Asking for the length downloads the whole file and opens it.
                GetStream();
                return _stream?.Length ?? 0;
            }
        }

        /// <summary>
        /// Gets the stream.
        /// </summary>
        /// <returns>Stream.</returns>
        protected virtual Stream GetStream()
        {
            // Only the first call downloads; later calls reuse the open stream, even if the cached
            // file changed.
            if (_stream != null)
            {
                return _stream;
            }

            _filePath = _cache.Download(Url, DownloadOptions);

            // ReadWrite sharing lets other handles read or write the cached file while this stream
            // stays open.
            _stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return _stream;
        }

        public override Stream GetContentStream()
        {
            return GetStream();
        }

        public override int Read(byte[] array, int count)
        {
            var stream = GetStream();
            // An override of GetStream may return null; the base version never does.
            if (stream == null)
            {
                return 0;
            }
            return stream.Read(array, 0, count);
        }

        public override long? Seek(long offset, SeekOrigin origin)
        {
            var stream = GetStream();
            if (stream == null)
            {
                return null;
            }
            return stream.Seek(offset, origin);
        }

        #region IDisposable Support

        private bool _disposedValue; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Exchange takes the stream and clears the field in one step, so it is
                    // disposed at most once even if Dispose is called twice.
                    Interlocked.Exchange(ref _stream, null)?.Dispose();
                }

                _disposedValue = true;
            }
        }

        ~WebCacheShellContent()
        {
            // The finalizer leaves the stream alone, since that object may already have been
            // finalized.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
