using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using ValviVan.Core.Utilities;

namespace ValviVan.Core
{
    /// <summary>
    /// Keeps local copies of web files in a directory, one file per URL, dated with the server's
    /// last modification time; a copy is downloaded again only when the server has a newer one.
    /// </summary>
    public class WebFileCache
    {
        public WebFileCache(string directoryPath)
        {
            DirectoryPath = directoryPath ?? throw new ArgumentNullException(nameof(directoryPath));
        }

        public string DirectoryPath { get; }
        public ILogger Logger { get; set; }

        /// <summary>
        /// Downloads the file at <paramref name="url"/> unless the local copy is current, and returns
        /// the local copy's path.
        /// </summary>
        public virtual string Download(string url, WebFileCacheRequestOptions options = null)
        {
            var path = GetFilePath(url);
            var request = (HttpWebRequest)WebRequest.Create(url);
            if (IOUtilities.FileExists(path))
            {
                request.IfModifiedSince = File.GetLastWriteTime(path);
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    Directory.CreateDirectory(DirectoryPath);
                    using (var input = response.GetResponseStream())
                    using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        input.CopyTo(output);
                    }
                    File.SetLastWriteTime(path, response.LastModified);
                    Logger?.Log(TraceLevel.Verbose, "Downloaded '" + url + "' to '" + path + "'.");
                }
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotModified)
            {
                Logger?.Log(TraceLevel.Verbose, "'" + url + "' is not modified.");
            }
            return path;
        }

        /// <summary>
        /// Returns information about the local copy of <paramref name="url"/>, or null if there is none.
        /// </summary>
        public virtual DownloadedFileInfo GetDownloadedFileInfo(string url)
        {
            var path = GetFilePath(url);
            if (!IOUtilities.FileExists(path)) return null;
            return new DownloadedFileInfo(File.GetLastWriteTime(path));
        }

        private string GetFilePath(string url)
        {
            if (url == null) throw new ArgumentNullException(nameof(url));
            return Path.Combine(DirectoryPath, url.ComputeGuidHash().ToString("N") + Path.GetExtension(new Uri(url).AbsolutePath));
        }

        public sealed class DownloadedFileInfo
        {
            internal DownloadedFileInfo(DateTime lastModified)
            {
                LastModified = lastModified;
            }

            /// <summary>
            /// Gets the server's last modification time of the file.
            /// </summary>
            public DateTime LastModified { get; }
        }
    }
}
