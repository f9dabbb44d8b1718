using System;
using System.Collections.Generic;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Raised whenever an entry of <see cref="EndPointSynchronizer.FileSystem"/> changes.
    /// </summary>
    public class SyncFileSystemEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs a new instance of <see cref="SyncFileSystemEventArgs"/>.
        /// </summary>
        /// <param name="type">A <see cref="SyncFileSystemEventType"/>.</param>
        /// <param name="time">The change time.</param>
        /// <param name="entry">The entry.</param>
        /// <param name="oldEntry">The old version of <paramref name="entry"/>.</param>
        public SyncFileSystemEventArgs(SyncFileSystemEventType type, DateTime time, StateSyncEntry entry, StateSyncEntry oldEntry = null)
            : this(new SyncFileSystemEvent(type, time, entry, oldEntry))
        {
        }

        /// <summary>
        /// Constructs a new instance of <see cref="SyncFileSystemEventArgs"/> with a single event.
        /// </summary>
        /// <param name="event">The event.</param>
        public SyncFileSystemEventArgs(SyncFileSystemEvent @event)
            : this(new[] { @event ?? throw new ArgumentNullException(nameof(@event)) })
        {
        }

        /// <summary>
        /// Constructs a new instance of <see cref="SyncFileSystemEventArgs"/>.
        /// </summary>
        /// <param name="events">A non-empty list of events.</param>
        public SyncFileSystemEventArgs(IReadOnlyList<SyncFileSystemEvent> events)
        {
            // Both single-event constructors end up here. Only this check can fire for a list
            // passed in directly.
            if (events == null)
                throw new ArgumentNullException(nameof(events));

            // An empty list is refused, so consumers can always read Events[0].
            if (events.Count == 0)
                throw new ArgumentException(null, nameof(events));

            // The list is kept by reference, not copied. If the caller later changes a mutable
            // list, those changes show up through Events.
            Events = events;
        }

        /// <summary>
        /// Gets the events.
        /// </summary>
        /// <value>
        /// A nonempty list of events.
        /// </value>
        public IReadOnlyList<SyncFileSystemEvent> Events { get; }
    }
}
