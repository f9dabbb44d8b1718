using System;

namespace ValviVan.Core.ProjFS
{
    /// <summary>
    /// Event args to be raised in <see cref="ProjectedFileSystem.Notification" />.
    /// </summary>
    /// <seealso cref="ProjectedFileSystem.Notification" />
    public class ProjectedNotificationEventArgs : ProjectedEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectedNotificationEventArgs" />.
        /// </summary>
        /// <param name="instanceId">The ID of the virtualization instance that scheduled this event.</param>
        /// <param name="versionInfo">Version info of the path for which the notification was raised.</param>
        /// <param name="commandId">Callback data that may be needed to cancel the command.</param>
        /// <param name="triggeringProcessId">The ID of the triggering process.</param>
        /// <param name="filePath">The relative path affected by this notification event.</param>
        /// <param name="isDirectory">Whether or not the notification is targeted at a directory.</param>
        /// <param name="notification">The operation which triggered the notification.</param>
        /// <param name="destinationFilePath">The new relative path of the file, if this was a move notification.</param>
        public ProjectedNotificationEventArgs(Guid instanceId, PRJ_PLACEHOLDER_VERSION_INFO versionInfo, int commandId, int triggeringProcessId, string filePath, bool isDirectory, PRJ_NOTIFICATION notification, string destinationFilePath)
            : base(instanceId, versionInfo, commandId, triggeringProcessId, filePath)
        {
            IsDirectory = isDirectory;
            Notification = notification;
            // Meaningful only for move notifications. Otherwise it holds whatever the caller
            // supplied, possibly null.
            DestinationFilePath = destinationFilePath;
            // Every instance starts with the full set of listed notification types. Because Types
            // is settable and virtual, a handler can assign a narrower or different set before
            // returning.
            Types =
                PRJ_NOTIFY_TYPES.PRJ_NOTIFY_FILE_OPENED |
                PRJ_NOTIFY_TYPES.PRJ_NOTIFY_NEW_FILE_CREATED |
                PRJ_NOTIFY_TYPES.PRJ_NOTIFY_FILE_OVERWRITTEN |
                PRJ_NOTIFY_TYPES.PRJ_NOTIFY_PRE_DELETE |
                PRJ_NOTIFY_TYPES.PRJ_NOTIFY_PRE_RENAME |
                PRJ_NOTIFY_TYPES.PRJ_NOTIFY_PRE_SET_HARDLINK |
                PRJ_NOTIFY_TYPES.PRJ_NOTIFY_FILE_RENAMED |
                PRJ_NOTIFY_TYPES.PRJ_NOTIFY_HARDLINK_CREATED |
                PRJ_NOTIFY_TYPES.PRJ_NOTIFY_FILE_HANDLE_CLOSED_NO_MODIFICATION |
                PRJ_NOTIFY_TYPES.PRJ_NOTIFY_FILE_HANDLE_CLOSED_FILE_MODIFIED |
                PRJ_NOTIFY_TYPES.PRJ_NOTIFY_FILE_HANDLE_CLOSED_FILE_DELETED |
                PRJ_NOTIFY_TYPES.PRJ_NOTIFY_FILE_PRE_CONVERT_TO_FULL;
        }

        /// <summary>
        /// Gets whether or not the notification is targeted at a directory.
        /// </summary>
        /// <value>
        /// The flag.
        /// </value>
        public bool IsDirectory { get; }

        /// <summary>
        /// Gets the operation which triggered the notification.
        /// </summary>
        /// <value>
        /// The operation.
        /// </value>
        public PRJ_NOTIFICATION Notification { get; }

        /// <summary>
        /// Gets the new relative path of the file, if this was a move notification.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string DestinationFilePath { get; }

        /// <summary>
        /// Gets or sets the notification types.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public virtual PRJ_NOTIFY_TYPES Types { get; set; }
    }
}
