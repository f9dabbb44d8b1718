using System;
using System.Collections.Generic;

namespace ValviVan.Core.ProjFS
{
    /// <summary>
    /// Represents an event scheduled to fire when a directory enumeration occurs for a directory relative to a virtualization instance root.
    /// </summary>
    public class ProjectedDirectoryEnumerationEventArgs : ProjectedEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectedDirectoryEnumerationEventArgs" />.
        /// </summary>
        /// <param name="instanceId">The ID of the virtualization instance that scheduled this event.</param>
        /// <param name="versionInfo">The versioning information for the provider.</param>
        /// <param name="commandId">Callback data that may be needed to cancel the command.</param>
        /// <param name="triggeringProcessId">The ID of the triggering process.</param>
        /// <param name="filePath">The relative path to the directory on which the command is being executed.</param>
        /// <param name="searchExpression">The search expression the enumeration is being done on.</param>
        public ProjectedDirectoryEnumerationEventArgs(Guid instanceId, PRJ_PLACEHOLDER_VERSION_INFO versionInfo, int commandId, int triggeringProcessId, string filePath, string searchExpression)
            : base(instanceId, versionInfo, commandId, triggeringProcessId, filePath)
        {
            // The base constructor has already rejected a null path; the search expression is
            // stored as received. The default OnDirectoryEnumeration passes both values unchanged
            // to EnumerateItems, which must therefore accept whatever expression arrives here.
            SearchExpression = searchExpression;
        }

        /// <summary>
        /// Gets the search expression.
        /// </summary>
        /// <value>
        /// The search expression.
        /// </value>
        public string SearchExpression { get; }

        /// <summary>
        /// Gets or sets the collection of <see cref="ProjectedFileSystemItem"/> that contains the items the current directory is being projected with.
        /// </summary>
        /// <value>
        /// An instance of <see cref="IEnumerable{ProjectedFileSystemItem}"/> that contains items within the projected directory. Can be set to <c>null</c> to indicate that the projection is empty.
        /// </value>
        public virtual IEnumerable<ProjectedFileSystemItem> Enumerable { get; set; }
    }
}
