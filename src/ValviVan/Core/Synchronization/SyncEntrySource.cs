using System;
using System.Diagnostics;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Encapsulates a <see cref="StateSyncEntry"/> and its corresponding <see cref="EndPointSynchronizer"/>.
    /// </summary>
    [DebuggerDisplay("{" + nameof(ToString) + "(),nq}")]
    public class SyncEntrySource : IComparable, IComparable<SyncEntrySource>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SyncEntrySource"/> class.
        /// </summary>
        /// <param name="synchronizer">The <see cref="EndPointSynchronizer"/> source.</param>
        /// <param name="entry">The <see cref="StateSyncEntry"/> source.</param>
        public SyncEntrySource(EndPointSynchronizer synchronizer, StateSyncEntry entry)
        {
            if (synchronizer == null)
            {
                throw new ArgumentNullException(nameof(synchronizer));
            }
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }
            this.Synchronizer = synchronizer;
            this.Entry = entry;
        }

        /// <summary>
        /// Gets the <see cref="StateSyncEntry"/> source.
        /// </summary>
        public StateSyncEntry Entry { get; }

        /// <summary>
        /// Gets the <see cref="EndPointSynchronizer"/> source.
        /// </summary>
        public EndPointSynchronizer Synchronizer { get; }

        /// <inheritdoc/>
        public override string ToString() => "EndPoint:'" + this.Synchronizer.Identifier + "' Id:'" + this.Entry.Id + "'";

        #region IComparable<SyncEntrySource>

        /// <summary>
        /// The non-generic comparison passes null for any object that is not a SyncEntrySource, so
        /// CompareTo throws ArgumentNullException for it.
        /// </summary>
        int IComparable.CompareTo(object obj) => CompareTo(obj as SyncEntrySource);

        /// <summary>
        /// Compares this instance with another <see cref="SyncEntrySource"/> instance.
        /// </summary>
        /// <param name="other">The other instance to use as comparison.</param>
        /// <returns>A value indicating if this instance should be earlier than <paramref name="other"/>.</returns>
        public virtual int CompareTo(SyncEntrySource other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }
            // Synchronizers with direct content access always sort first. Ties, including when
            // both or neither have it, fall back to ascending PriorityAsSource.
            if (this.Synchronizer.DirectContentAccess != null)
            {
                if (other.Synchronizer.DirectContentAccess == null)
                {
                    return -1;
                }
            }
            else if (other.Synchronizer.DirectContentAccess != null)
            {
                return 1;
            }
            return this.Synchronizer.PriorityAsSource.CompareTo(other.Synchronizer.PriorityAsSource);
        }

        #endregion
    }
}
