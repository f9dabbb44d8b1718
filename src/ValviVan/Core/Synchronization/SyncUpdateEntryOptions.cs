using System.Threading;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Options for <see cref="EndPointSynchronizer.UpdateEntry(StateSyncEntry, SyncUpdateEntryOptions)" />.
    /// </summary>
    public class SyncUpdateEntryOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether the item is allowed to be automatically updated if needed.
        /// </summary>
        /// <value>
        /// A <c>true</c> value indicates that the item is allowed to be automatically updated if needed to fullfill the request.
        /// </value>
        public virtual bool CanCreate { get; set; }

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
