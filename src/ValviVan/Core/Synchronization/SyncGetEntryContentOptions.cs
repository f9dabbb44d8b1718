using System.Threading;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Options for <see cref="EndPointSynchronizer.GetEntryContent(StateSyncEntry, System.IO.Stream, SyncGetEntryContentOptions)" />.
    /// </summary>
    public class SyncGetEntryContentOptions
    {
        /// <summary>
        /// Constructs a new instance of <see cref="SyncGetEntryContentOptions"/> with default values.
        /// </summary>
        public SyncGetEntryContentOptions()
        {
            // long.MaxValue means "no limit": with the default Offset of 0, the copy runs to the
            // end of the content.
            Count = long.MaxValue;
            // 64 KB, or 65,536 bytes. This is a minimum size for the copy buffer, not an exact
            // one.
            BufferSize = 1024 * 64;
        }

        /// <summary>
        /// Gets or sets the offset within the content to begin the copy.
        /// </summary>
        /// <value>
        /// The offset.
        /// </value>
        public virtual long Offset { get; set; }

        /// <summary>
        /// Gets or sets the maximum count of bytes to copy.
        /// </summary>
        /// <value>
        /// The count.
        /// </value>
        public virtual long Count { get; set; }

        /// <summary>
        /// Gets or sets the minimum size of the buffer to use during the copy. 
        /// </summary>
        /// <value>
        /// The size of the buffer.
        /// </value>
        public virtual int BufferSize { get; set; }

        /// <summary>
        /// Gets or sets a token that can be used to interrupt the enumeration.
        /// </summary>
        /// <value>
        /// The cancellation token.
        /// </value>
        public virtual CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Gets the related job change.
        /// </summary>
        /// <value>
        /// An instance of <see cref="SyncJobChange"/> related to the change or <c>null</c> if none.
        /// </value>
        public virtual SyncJobChange JobChange { get; internal set; }
    }
}
