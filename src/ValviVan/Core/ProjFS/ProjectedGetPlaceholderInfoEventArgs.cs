using System;

namespace ValviVan.Core.ProjFS
{
    /// <summary>
    /// Event args for <see cref="ProjectedFileSystem.GetPlaceholderInfo"/>.
    /// </summary>
    public class ProjectedGetPlaceholderInfoEventArgs : ProjectedEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectedGetPlaceholderInfoEventArgs" />.
        /// </summary>
        /// <param name="instanceId">The ID of the virtualization instance that scheduled this event.</param>
        /// <param name="versionInfo">The versioning information for the provider.</param>
        /// <param name="commandId">Callback data that may be needed to cancel the command.</param>
        /// <param name="triggeringProcessId">The ID of the triggering process.</param>
        /// <param name="filePath">The path to the file or directory inside the virtualization instance on which the command is to be executed.</param>
        public ProjectedGetPlaceholderInfoEventArgs(Guid instanceId, PRJ_PLACEHOLDER_VERSION_INFO versionInfo, int commandId, int triggeringProcessId, string filePath)
            : base(instanceId, versionInfo, commandId, triggeringProcessId, filePath)
        {
        }

        /// <summary>
        /// Gets or sets the file information about the path returned in <see cref="ProjectedEventArgs.FilePath" />.
        /// </summary>
        /// <value>
        /// An instance of <see cref="ProjectedFileSystemItem"/> or null if the item with the specified name doesn't exist.
        /// </value>
        public virtual ProjectedFileSystemItem Item { get; set; }
    }
}
