using System;
using System.Net;

namespace ValviVan.Core
{
    public class WebFileShellContent : StreamShellContent
    {
        /// <summary>
        /// The network read starts in the constructor. Without a length, Length is the response's
        /// Content-Length: the response stream cannot tell its own.
        /// </summary>
        public WebFileShellContent(String url, Nullable<Int64> length = null)
            : this(new WebClient(), url, length)
        {
        }

        private WebFileShellContent(WebClient client, String url, Nullable<Int64> length)
            : base(client.OpenRead(url), length ?? (Int64.TryParse(client.ResponseHeaders[HttpResponseHeader.ContentLength], out var contentLength) ? contentLength : (Int64?)null))
        {
        }
    }
}
