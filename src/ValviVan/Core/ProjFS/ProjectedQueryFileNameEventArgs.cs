using System;

namespace ValviVan.Core.ProjFS
{
    /// <summary>
    /// Event args for <see cref="ProjectedFileSystem.QueryFileName"/>.
    /// </summary>
    public class ProjectedQueryFileNameEventArgs : ProjectedEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectedQueryFileNameEventArgs" />.
        /// </summary>
        /// <param name="instanceId">The ID of the virtualization instance that scheduled this event.</param>
        /// <param name="versionInfo">The versioning information for the provider.</param>
        /// <param name="commandId">Callback data that may be needed to cancel the command.</param>
        /// <param name="triggeringProcessId">The ID of the triggering process.</param>
        /// <param name="filePath">The path to the file or directory inside the virtualization instance on which the command is to be executed.</param>
        public ProjectedQueryFileNameEventArgs(Guid instanceId, PRJ_PLACEHOLDER_VERSION_INFO versionInfo, int commandId, int triggeringProcessId, string filePath)
            : base(instanceId, versionInfo, commandId, triggeringProcessId, filePath)
        {
        }

        /// <summary>
        /// Gets or sets whether or not the operation is handled.
        /// </summary>
        /// <value>
        /// The flag.
        /// </value>
        public virtual bool Handled { get; set; }

        /// <summary>
        /// Gets or sets whether or not the file exists.
        /// </summary>
        /// <value>
        /// The flag.
        /// </value>
        public virtual bool FileExists { get; set; }
    }
}
