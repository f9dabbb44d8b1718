using System.Threading;
using FileSystemInfo = System.IO.FileSystemInfo;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Options for <see cref="EndPointSynchronizer.EnumerateEntries(string, SyncEnumerateEntriesOptions)"/>.
    /// </summary>
    public class SyncEnumerateEntriesOptions
    {
        /// <summary>
        /// Gets or sets the enumeration level.
        /// </summary>
        /// <value>
        /// The level.
        /// </value>
        public virtual EnumerationLevel Level { get; set; }

        /// <summary>
        /// Gets or sets a token that can be used to interrupt the enumeration.
        /// </summary>
        /// <value>
        /// The cancellation token.
        /// </value>
        public virtual CancellationToken CancellationToken { get; set; }
    }
}
