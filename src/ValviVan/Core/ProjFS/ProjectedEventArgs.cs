using System;
using System.Diagnostics;

using ValviVan.Core.ProjFS;

namespace ValviVan.Core.ProjFS
{
    /// <summary>
    /// Event args for ProjFS events.
    /// </summary>
    /// <seealso cref="EventArgs" />
    public abstract class ProjectedEventArgs : EventArgs
    {
        /// <summary>
        /// Resolving the process is deferred, so the lookup is paid only when TriggeringProcess is
        /// actually read.
        /// </summary>
        private Lazy<Process> _process;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectedEventArgs" /> class.
        /// </summary>
        /// <param name="instanceId">The ID of the virtualization instance that scheduled this event.</param>
        /// <param name="versionInfo">The versioning information for the provider.</param>
        /// <param name="commandId">The command identifier.</param>
        /// <param name="triggeringProcessId">The ID of the triggering process.</param>
        /// <param name="filePath">The relative path.</param>
        protected ProjectedEventArgs(Guid instanceId, PRJ_PLACEHOLDER_VERSION_INFO versionInfo, int commandId, int triggeringProcessId, string filePath)
        {
            // A null path is rejected, but an empty string is accepted.
            if (filePath == null)
                throw new ArgumentNullException(nameof(filePath));

            InstanceId = instanceId;
            VersionInfo = versionInfo;
            CommandId = commandId;
            TriggeringProcessId = triggeringProcessId;
            FilePath = filePath;

            // With thread safety on, the factory runs at most once, and every thread gets the same
            // result, including null.
            _process = new Lazy<Process>(() =>
            {
                try
                {
                    // The process may have exited or be inaccessible by the time this runs.
                    return Process.GetProcessById(triggeringProcessId);
                }
                catch
                {
                    // Any lookup failure becomes a cached null instead of an exception from the
                    // property getter.
                    return null;
                }
            }, true);
        }

        /// <summary>
        /// Gets the instance identifier.
        /// </summary>
        /// <value>
        /// The ID of the virtualization instance that scheduled this event.
        /// </value>
        public Guid InstanceId { get; }

        /// <summary>
        /// The versioning information for the provider.
        /// </summary>
        public PRJ_PLACEHOLDER_VERSION_INFO VersionInfo { get; }

        /// <summary>
        /// Gets the command identifier.
        /// </summary>
        /// <value>
        /// Callback data that may be needed to cancel the command.
        /// </value>
        public int CommandId { get; }

        /// <summary>
        /// Gets the identifier of the triggering process.
        /// </summary>
        /// <value>
        /// The ID of the triggering process.
        /// </value>
        public int TriggeringProcessId { get; }

        /// <summary>
        /// Gets the relative path to the file or directory inside of the virtualization instance on which the command is to be executed.
        /// </summary>
        /// <value>
        /// The relative path.
        /// </value>
        public string FilePath { get; }

        /// <summary>
        /// Gets the triggering process.
        /// </summary>
        /// <value>
        /// The process or <c>null</c> if process not found.
        /// </value>
        public Process TriggeringProcess => _process.Value;
    }
}
