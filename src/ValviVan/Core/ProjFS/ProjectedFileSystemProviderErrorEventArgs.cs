using System;

namespace ValviVan.Core.ProjFS
{
    /// <summary>
    /// Event args for <see cref="ProjectedFileSystem.ProviderError"/>.
    /// </summary>
    public class ProjectedFileSystemProviderErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectedFileSystemProviderErrorEventArgs" />.
        /// </summary>
        /// <param name="exception">The exception that occurred in the provider or in one of its event handlers.</param>
        public ProjectedFileSystemProviderErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        /// <summary>
        /// Gets the exception that occurred.
        /// </summary>
        /// <value>
        /// The exception.
        /// </value>
        public Exception Exception { get; }
    }
}
