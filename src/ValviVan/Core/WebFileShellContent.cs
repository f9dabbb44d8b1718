using System;
using System.Net;

namespace ValviVan.Core
{
    public class WebFileShellContent : StreamShellContent
    {
        /// <summary>
        /// The network read starts in the constructor. Without a length, Length falls back to the
        /// response stream's Length.
        /// </summary>
        public WebFileShellContent(String url, Nullable<Int64> length = null)
            : base(new WebClient().OpenRead(url), length)
        {
        }
    }
}
