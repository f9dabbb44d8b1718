using System;

namespace ValviVan.Core.ProjFS
{
    /// <summary>
    /// EventArgs for <see cref="ProjectedFileSystem.CancelCommand"/>.
    /// </summary>
    public class ProjectedCancelCommandEventArgs : ProjectedEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectedCancelCommandEventArgs" />.
        /// </summary>
        /// <param name="instanceId">The ID of the virtualization instance that scheduled this callback.</param>
        /// <param name="versionInfo">Version info for the entry being cancelled. Only set for cancelable enumeration events.</param>
        /// <param name="commandId">Callback data that may be needed to cancel the command. Only set for cancelable enumeration events.</param>
        /// <param name="triggeringProcessId">The ID of the triggering process.</param>
        /// <param name="filePath">The path to the file or directory inside the virtualization instance on which the command is to be executed. Only set for cancelable enumeration events.</param>
        public ProjectedCancelCommandEventArgs(Guid instanceId, PRJ_PLACEHOLDER_VERSION_INFO versionInfo, int commandId, int triggeringProcessId, string filePath)
            : base(instanceId, versionInfo, commandId, triggeringProcessId, filePath)
        {
        }
    }
}
