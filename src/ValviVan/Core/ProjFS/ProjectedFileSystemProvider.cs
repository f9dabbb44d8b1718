using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using ValviVan.Core.ProjFS;

namespace ValviVan.Core.ProjFS
{
    /// <summary>
    /// Represents an object that provides directory projection functionality.
    /// </summary>
    /// <seealso cref="IDisposable" />
    public abstract class ProjectedFileSystemProvider : IDisposable
    {
        /// <summary>
        /// Makes Dispose(bool) do its work only once. Use after disposal is detected separately,
        /// through _pfs being null.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// When implemented, enumerates the content of a particular directory.
        /// </summary>
        /// <param name="relativePath">The path to directory that contains the items to be enumerated.</param>
        /// <param name="searchExpression">The search pattern the enumeration is based on.</param>
        /// <returns>
        /// An <see cref="IEnumerable{T}" /> of <see cref="ProjectedFileSystemItem"/>.
        /// </returns>
        public abstract IEnumerable<ProjectedFileSystemItem> EnumerateItems(string relativePath, string searchExpression);

        /// <summary>
        /// Gets the projected file system.
        /// </summary>
        protected ProjectedFileSystem ProjectedFileSystem => _pfs;

        /// <summary>
        /// Gets or sets the start flags.
        /// </summary>
        protected virtual PRJ_STARTVIRTUALIZING_FLAGS StartFlags { get; set; }

        /// <summary>
        /// Handles the <see cref="ProjectedFileSystem.QueryFileName" /> event.
        /// </summary>
        /// <param name="sender">The sender associated with the event.</param>
        /// <param name="e">A <see cref="ProjectedQueryFileNameEventArgs"/> that contains the event data.</param>
        protected virtual void OnQueryFileName(object sender, ProjectedQueryFileNameEventArgs e)
        {
        }

        /// <summary>
        /// Handles the <see cref="ProjectedFileSystem.ProviderError" /> event.
        /// </summary>
        /// <param name="sender">The sender associated with the event.</param>
        /// <param name="e">An <see cref="ProjectedFileSystemProviderErrorEventArgs"/> that contains the event data.</param>
        protected virtual void OnProviderError(object sender, ProjectedFileSystemProviderErrorEventArgs e)
        {
        }

        /// <summary>
        /// Handles the <see cref="ProjectedFileSystem.Notification" /> event.
        /// </summary>
        /// <param name="sender">The sender associated with the event.</param>
        /// <param name="e">An <see cref="ProjectedNotificationEventArgs"/> that contains the event data.</param>
        protected virtual void OnNotification(object sender, ProjectedNotificationEventArgs e)
        {
        }

        /// <summary>
        /// Handles the <see cref="ProjectedFileSystem.GetPlaceholderInfo" /> event.
        /// </summary>
        /// <param name="sender">The sender associated with the event.</param>
        /// <param name="e">A <see cref="ProjectedGetPlaceholderInfoEventArgs"/> that contains the event data.</param>
        protected virtual void OnGetPlaceholderInfo(object sender, ProjectedGetPlaceholderInfoEventArgs e)
        {
            // The default lookup goes through GetItem. A null Item reports that the path does not
            // exist.
            e.Item = GetItem(e.FilePath);
        }

        /// <summary>
        /// Handles the <see cref="ProjectedFileSystem.DirectoryEnumeration" /> event.
        /// </summary>
        /// <param name="sender">The sender associated with the event.</param>
        /// <param name="e">A <see cref="ProjectedDirectoryEnumerationEventArgs"/> that contains the event data.</param>
        protected virtual void OnDirectoryEnumeration(object sender, ProjectedDirectoryEnumerationEventArgs e)
        {
            // The sequence is only assigned here. Items are produced later, when the consumer
            // iterates it.
            e.Enumerable = EnumerateItems(e.FilePath, e.SearchExpression);
        }

        /// <summary>
        /// Handles the <see cref="ProjectedFileSystem.CancelCommand" /> event.
        /// </summary>
        /// <param name="sender">The sender associated with the event.</param>
        /// <param name="e">A <see cref="ProjectedCancelCommandEventArgs"/> that contains the event data.</param>
        protected virtual void OnCancelCommand(object sender, ProjectedCancelCommandEventArgs e)
        {
        }

        /// <summary>
        /// Gets the file information about the specified file or directory within projected directory.
        /// </summary>
        /// <param name="relativePath">The path to file or directory within projected directory.</param>
        /// <returns>Information about the file or directory or <c>null</c> if not found.</returns>
        public virtual ProjectedFileSystemItem GetItem(string relativePath)
        {
            // The item's parent folder is enumerated (ProjFS paths use '\'), and the first item whose
            // name matches the leaf name wins; null is returned when nothing matches.
            // The search expression passed on is null.
            var index = relativePath.LastIndexOf('\\');
            return EnumerateItems(index < 0 ? string.Empty : relativePath.Substring(0, index), null)
                .FirstOrDefault(i => ProjectedFileSystem.DoesFileNameMatch(i.Name, relativePath.Substring(index + 1)));
        }

        /// <summary>
        /// Starts the ProjFS virtualization using specified directory as a backing storage.
        /// </summary>
        /// <param name="directoryPath">A directory that will be used as a backing storage.</param>
        public virtual void Start(string directoryPath)
        {
            // Throws ObjectDisposedException once the provider has been disposed.
            CheckDisposed().Start(directoryPath, StartFlags);
        }

        ProjectedFileSystem CheckDisposed()
        {
            // The field is read once, so a concurrent Dispose that nulls it cannot slip in between
            // the check and the use.
            var fs = _pfs;
            if (fs == null)
                throw new ObjectDisposedException(nameof(ProjectedFileSystem));
            return fs;
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the subscriptions there always
        /// find an instance.
        /// </summary>
        private ProjectedFileSystem _pfs = new ProjectedFileSystem();

        /// <summary>
        /// Releases managed resources.
        /// </summary>
        /// <param name="disposing">Whether or not we are explicitly disposing.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // On the finalizer path (disposing false) _pfs is left untouched, because it may
                // already have been finalized.
                if (disposing)
                {
                    // Interlocked.Exchange hands the instance to exactly one caller, so it is
                    // disposed at most once even if Dispose is called concurrently.
                    var pfs = Interlocked.Exchange(ref _pfs, null);
                    pfs?.Dispose();
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectedFileSystemProvider" />.
        /// </summary>
        protected ProjectedFileSystemProvider()
        {
            // Events are routed to virtual methods, so subclasses change behavior by overriding
            // rather than subscribing.
            _pfs.CancelCommand += OnCancelCommand;
            _pfs.DirectoryEnumeration += OnDirectoryEnumeration;
            _pfs.GetPlaceholderInfo += OnGetPlaceholderInfo;
            _pfs.Notification += OnNotification;
            _pfs.ProviderError += OnProviderError;
            _pfs.QueryFileName += OnQueryFileName;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        ~ProjectedFileSystemProvider()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases all resources used by this <see cref="ProjectedFileSystemProvider"/>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Cleanup has already run, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
    }
}
