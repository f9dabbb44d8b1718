using System;

namespace ValviVan.Core.Synchronization
{

    /// <summary>
    /// Options for the endpoint synchronizers.
    /// </summary>
    public class EndPointSynchronizerOptions
    {

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        public EndPointSynchronizerOptions()
        {
            // ProcessEvents, EnableDirectContentAccess and StartEventMonitoring start as true, so
            // a caller must opt out of them. Every other flag starts as false and every count
            // starts at zero.
            ProcessEvents = true;
            EnableDirectContentAccess = true;
            StartEventMonitoring = true;
            // The default lets a synchronization run for one minute with no entry assigned. Raise
            // it for slow start-ups.
            OrphanedEntriesMaximumLifetime = TimeSpan.FromMinutes(1);
        }

        /// <summary>
        /// Initial synchronization state should be cleared and the synchronization started from the beginning.
        /// </summary>
        public virtual Boolean ClearState
        {
            get;
            set;
        }

        /// <summary>
        /// The local file system provider won't be disposed when synchronizer disposes.
        /// </summary>
        public virtual Boolean DontDisposeFileSystem
        {
            get;
            set;
        }

        /// <summary>
        /// When greather than zero, system given events are queued temporarily, grouped and processed synchronously every given duration.
        /// </summary>
        public virtual Int32 EventsGroupingTimeout
        {
            // Zero, the default, or any negative value turns grouping off. A positive value is the
            // grouping period, in the unit the synchronizer reads it in.
            get;
            set;
        }

        /// <summary>
        /// Maximum number of error occurrences while processing a synchronization job before removing it.
        /// </summary>
        public virtual Int32 JobMaximumErrorCount
        {
            // The default is zero. How zero is treated depends on the synchronizer that reads it.
            get;
            set;
        }

        /// <summary>
        /// The maximum duration the synchronization can rest without any entry assigned.
        /// </summary>
        public virtual TimeSpan OrphanedEntriesMaximumLifetime
        {
            get;
            set;
        }

        /// <summary>
        /// Local file system provider will be used for direct content access or local content will be loaded when required.
        /// </summary>
        public virtual Boolean EnableDirectContentAccess
        {
            get;
            set;
        }

        /// <summary>
        /// The synchronizer will process file system events.
        /// </summary>
        public virtual Boolean ProcessEvents
        {
            get;
            set;
        }

        /// <summary>
        /// The synchronizer will start event monitoring.
        /// </summary>
        public virtual Boolean StartEventMonitoring
        {
            get;
            set;
        }

        /// <summary>
        /// Uploads must wait until parent entries are successfully uploaded.
        /// </summary>
        public virtual Boolean UploadsWaitForParents
        {
            get;
            set;
        }

        /// <summary>
        /// Optional synchronization state priority used by the synchronizer.
        /// </summary>
        public virtual Int32? SynchronizationStatePriority
        {
            // Null means no priority is given and the synchronizer falls back to its own choice.
            get;
            set;
        }
    }
}
