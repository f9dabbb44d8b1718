using System;

namespace ValviVan.Core.Synchronization
{

    /// <summary>
    /// Options for local file system providers.
    /// </summary>
    public class LocalFileSystemOptions
    {
        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        public LocalFileSystemOptions()
        {
            NotifyShell = true;
            FilterBySyncEntryAttributes = true;
            // Two seconds is how long the engine's own changes are ignored before events are
            // processed again.
            SelfEventsFilterMaximumDuration = TimeSpan.FromMilliseconds(2000);
            // This is 655,360 bytes, ten times 64 KiB. A larger buffer holds more events during
            // bursts before the watcher overflows.
            EventsWatcherBufferSize = 65536 * 10;
        }

        /// <summary>
        /// Gets or sets the path for a temporary directory used for storage, particularly by upload transenders.
        /// </summary>
        public virtual String TempDirectoryPath
        {
            // Null by default. The code reading it decides what a missing path means.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the maximum duration of self-event filters.
        /// </summary>
        public virtual TimeSpan SelfEventsFilterMaximumDuration
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets boolean value indicating whether the local file system is notified to the shell from which the current process is initialized.
        /// </summary>
        public virtual Boolean NotifyShell
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets boolean value indicating whether the events are filtered by matching synchronization entry attributes.
        /// </summary>
        public virtual Boolean FilterBySyncEntryAttributes
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the event buffer size in bytes of the local file system watcher.
        /// </summary>
        public virtual Int32 EventsWatcherBufferSize
        {
            get;
            set;
        }
    }
}
