using System;
using System.Diagnostics;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Represents the type of event executed by a <see cref="StateSyncEntry"/>.
    /// </summary>
    [DebuggerDisplay("{" + nameof(ToString) + "(),nq}")]
    public class SyncFileSystemEvent : IComparable, IComparable<SyncFileSystemEvent>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SyncFileSystemEvent"/> class.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> of this event.</param>
        /// <param name="time">The time that the event occurred.</param>
        /// <param name="entry">The affected <see cref="StateSyncEntry"/>.</param>
        /// <param name="oldEntry">The old <see cref="StateSyncEntry"/>. This parameter is used when renaming or moving a file.</param>
        public SyncFileSystemEvent(SyncFileSystemEventType type, DateTime time, StateSyncEntry entry, StateSyncEntry? oldEntry = null)
        {
            // A Moved event needs an oldEntry that differs from the entry in Id, ParentId or Name.
            // Other event types may leave oldEntry null.
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }
            if (type == SyncFileSystemEventType.Moved && oldEntry == null)
            {
                throw new ArgumentNullException(nameof(oldEntry), "oldEntry must be provided for a Moved event.");
            }
            if (type == SyncFileSystemEventType.Moved && EndPointSynchronizer.IsInvalidMove(entry, oldEntry!))
            {
                throw new ArgumentException("newEntry and oldEntry must have a different Id, ParentId, or Name for a Moved event.", nameof(oldEntry));
            }
            this.Type = type;
            this.Entry = entry;
            this.OldEntry = oldEntry;
            this.EventTime = time;
        }

        /// <summary>
        /// Gets the <see cref="SyncFileSystemEventType"/>.
        /// </summary>
        public SyncFileSystemEventType Type { get; }

        /// <summary>
        /// Gets the entry to which type applies.
        /// </summary>
        public StateSyncEntry Entry { get; }

        /// <summary>
        /// Gets the old entry location.
        /// </summary>
        /// <remarks>This value is only populated for <see cref="SyncFileSystemEventType.Moved"/> events.</remarks>
        public StateSyncEntry? OldEntry { get; }

        /// <summary>
        /// Gets the time that the event ocurred.
        /// </summary>
        public DateTime EventTime { get; }

        #region IComparable<SyncFileSystemEvent>

        /// <summary>
        /// The non-generic comparison passes null for any object that is not a SyncFileSystemEvent,
        /// so CompareTo throws ArgumentNullException for it.
        /// </summary>
        int IComparable.CompareTo(object? obj) => CompareTo(obj as SyncFileSystemEvent);

        /// <summary>
        /// Compares this instance with another <see cref="SyncFileSystemEvent"/> instance.
        /// </summary>
        /// <param name="other">The other instance to use as comparison.</param>
        /// <returns>A value indicating if this instance should be earlier thant <paramref name="other"/>.</returns>
        public virtual int CompareTo(SyncFileSystemEvent? other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }
            // Events sort only by EventTime, ascending. Events with the same time compare equal
            // whatever their type or entry.
            return this.EventTime.CompareTo(other.EventTime);
        }

        #endregion

        /// <inheritdoc/>
        public override string ToString()
        {
            if (Type == SyncFileSystemEventType.Moved)
            {
                return Type + " " + OldEntry?.Trace() + " => " + Entry.Trace();
            }
            return Type + " " + Entry.Trace();
        }
    }
}
