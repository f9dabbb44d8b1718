using System.Threading;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Represents options to be passed to a <see cref="EndPointSynchronizer.DeleteEntry(StateSyncEntry, SyncDeleteEntryOptions)"/> call.
    /// </summary>
    public class SyncDeleteEntryOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SyncDeleteEntryOptions"/> class.
        /// </summary>
        public SyncDeleteEntryOptions()
        {
            // By default deletion removes protection and recurses into folders; callers turn these
            // off when they need to.
            Unprotect = true;
            Recursive = true;
        }

        /// <summary>
        /// Gets or sets whether partial protection on a folder should be disabled.
        /// </summary>
        public virtual bool Unprotect { get; set; }

        /// <summary>
        /// Gets or sets whether deleting a folder should be done recursively.
        /// </summary>
        public virtual bool Recursive { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="CancellationToken"/> if any.
        /// </summary>
        public virtual CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Gets the new <see cref="SyncJobChange"/> associated with this deletion operation if any.
        /// </summary>
        public virtual SyncJobChange? JobChange { get; internal set; }
    }
}
