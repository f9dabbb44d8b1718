using System;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    /// <summary>
    /// Arguments send for a ChangeNotify event
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    /// <seealso cref="ValviVan.Core.IWithIdList" />
    public sealed class NotifyEventArgs : EventArgs, IWithIdList
    {
        internal NotifyEventArgs(ShellItemIdList idList, SHCNE @event)
        {
            this.IdList = idList;
            this.Event = @event;

            // For extended events the first item's payload carries the event data.
            // ExtendedEventData stays null for other events and for a null or empty list.
            if (Event == SHCNE.SHCNE_EXTENDED_EVENT && idList != null && idList.Count > 0)
            {
                ExtendedEventData = idList[0].Payload;
                if (ExtendedEventData != null && ExtendedEventData.Length >= sizeof(int))
                    ExtendedEvent = (SHCNEE)BitConverter.ToInt32(ExtendedEventData, 0);
            }
        }

        /// <summary>
        /// Gets the ID list of the notification event - e.g. path to the item that was notified about.
        /// </summary>
        public ShellItemIdList IdList { get; }

        /// <summary>
        /// The change notification value, defining the type of change that happened
        /// </summary>
        public SHCNE Event { get; }

        /// <summary>
        /// A more specific event than <see cref="Event"/> when the event type is <see cref="SHCNE.SHCNE_EXTENDED_EVENT"/>.
        /// </summary>
        public SHCNEE ExtendedEvent { get; }

        /// <summary>
        /// Gets the filesystem path (file or directory) corresponding to this <see cref="ShellItemIdList.GetPath"/> from <see cref="IdList"/>.
        /// </summary>
        /// <value>The path.</value>
        public string Path { get { return IdList?.GetPath(); } }

        /// <summary>
        /// Gets the native path (file or directory) on the filesystem from <see cref="ShellItemIdList.GetFileSystemPath"/> from <see cref="IdList"/>.
        /// </summary>
        /// <value>The native path.</value>
        public string FileSystemPath { get { return IdList?.GetFileSystemPath(); } }

        /// <summary>
        /// Extended event data for a <see cref="SHCNE.SHCNE_EXTENDED_EVENT" />
        /// </summary>
        public byte[] ExtendedEventData { get; }
    }
}
