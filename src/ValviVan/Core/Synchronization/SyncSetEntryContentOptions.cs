using System.Threading;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Options for <see cref="EndPointSynchronizer.SetEntryContent(StateSyncEntry, System.IO.Stream, SyncSetEntryContentOptions)" />.
    /// </summary>
    public class SyncSetEntryContentOptions
    {
        /// <summary>
        /// Gets or sets the offset within the content to begin the copy. If this value is greater than 0, the content will be truncated at this position before writing.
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
