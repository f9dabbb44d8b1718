using System.Threading;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Options for <see cref="EndPointSynchronizer.GetEntry(string, SyncGetEntryOptions)" />.
    /// </summary>
    public class SyncGetEntryOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether the item is allowed to be automatically created if needed.
        /// </summary>
        /// <value>
        /// A <c>true</c> value indicates that the item is allowed to be automatically created if needed to fullfill the request.
        /// </value>
        public virtual bool CanCreate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the item is to be created as temporary.
        /// </summary>
        /// <value>
        /// If set to <c>true</c>, the item will be created temporary.
        /// </value>
        public virtual bool IsTemporary { get; set; }

        /// <summary>
        /// Gets the related job change.
        /// </summary>
        /// <value>
        /// An instance of <see cref="SyncJobChange"/> related to the change or <c>null</c> if none.
        /// </value>
        public virtual SyncJobChange JobChange { get; internal set; }

        /// <summary>
        /// Gets or sets a token that can be used to interrupt the enumeration.
        /// </summary>
        /// <value>
        /// The cancellation token.
        /// </value>
        public virtual CancellationToken CancellationToken { get; set; }
    }
}
