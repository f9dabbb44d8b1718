using System.Collections.Generic;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Contains available configuration options for a <see cref="OnDemandLocalFileSystemSynchronizer"/> instance.
    /// </summary>
    public class OnDemandLocalFileSystemOptions : LocalFileSystemOptions
    {
        /// <summary>
        /// The list starts empty and only its contents can change, because the property has no
        /// setter; order matters because it is read as an ordered list of synchronizer identifiers.
        /// </summary>
        private readonly List<string> _synchronizationStateEndPointSynchronizerIdentifiers = new List<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="OnDemandLocalFileSystemOptions"/> class.
        /// </summary>
        public OnDemandLocalFileSystemOptions()
        {
            // Every boolean here defaults to true. HydrationChunkSize gets no value, so it stays 0
            // unless a caller sets it.
            EnableOnDemandContent = true;
            UpdateAllEntriesStatesAtInitialization = true;
            ConvertInvalidFileTimes = true;
            // All the times set here are in milliseconds. For example, 100 retries with a 300 ms
            // wait between them can wait about 30 seconds in all before a file in use is given up
            // on.
            SynchronizationCheckTime = 1000;
            CloudFileInUseRetryCount = 100;
            CloudFileInUseWaitTime = 300;
            CloudFileRetriesDeferred = true;
            ReportProgressToShell = true;
            IsAutomaticReportingEnabled = true;
            ForceFullHydration = true;
            IsHydrationAsynchronous = true;
            DehydrateNotPinnedHydrating = true;
            FixSyncTransferStatus = true;
            // After an I/O timeout during hydration, synchronization waits 30 seconds before
            // restarting.
            HydrationIOTimeoutRestartTime = 30000;
        }

        /// <summary>
        /// Gets or sets a value indicating whether On-Demand (cloud) content should be enabled.
        /// </summary>
        public virtual bool EnableOnDemandContent { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to update all entries states at synchronizer initialization 
        /// using <see cref="SynchronizationStateEndPointSynchronizerIdentifiers"/> providers as reference.
        /// </summary>
        public virtual bool UpdateAllEntriesStatesAtInitialization { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to automatically convert files with invalid file times.
        /// </summary>
        public virtual bool ConvertInvalidFileTimes { get; set; }

        /// <summary>
        /// Gets or sets the total amount of time that the synchronizer should
        /// wait when putting the main synchronizing thread to sleep between synchronizations. 
        /// </summary>
        public virtual int SynchronizationCheckTime { get; set; }

        /// <summary>
        /// Gets or sets the retry count used when sharing violations are generated.
        /// </summary>
        public virtual int CloudFileInUseRetryCount { get; set; }

        /// <summary>
        /// Gets or sets the time in milliseconds used to wait before each retry after a sharing violation, read <see cref="CloudFileInUseRetryCount"/>.
        /// </summary>
        public virtual int CloudFileInUseWaitTime { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether if a file is in use or being created, it should be treated as deferred
        /// or an exception should be thrown instead.
        /// </summary>
        public virtual bool CloudFileRetriesDeferred { get; set; }

        /// <summary>
        /// Gets or sets whether to report transfer progress to the shell.
        /// </summary>
        public virtual bool ReportProgressToShell { get; set; }

        /// <summary>
        /// Gets or sets the hydration chunk size.
        /// </summary>
        public virtual int HydrationChunkSize { get; set; }

        /// <summary>
        /// Gets or sets whether the shell update should be reported automatically or manually.
        /// </summary>
        public virtual bool IsAutomaticReportingEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to force full hydration of files.
        /// </summary>
        public virtual bool ForceFullHydration { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether on-demand background hydration should be asynchronous or synchronous.
        /// </summary>
        public virtual bool IsHydrationAsynchronous { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether files that are not pinned should be dehydrated while hydrating.
        /// </summary>
        public virtual bool DehydrateNotPinnedHydrating { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to fix invalid sync transfer status returned by the sync engine
        /// during progress.
        /// </summary>
        public virtual bool FixSyncTransferStatus { get; set; }

        /// <summary>
        /// Gets or sets the time in milliseconds to wait after an I/O timeout during hydration,
        /// before restarting synchronization.
        /// </summary>
        public virtual int HydrationIOTimeoutRestartTime { get; set; }

        /// <summary>
        /// Gets an ordered list of synchronizer identifiers used to update all the entries states at initialization.
        /// </summary>
        public virtual IList<string> SynchronizationStateEndPointSynchronizerIdentifiers { get { return _synchronizationStateEndPointSynchronizerIdentifiers; } }
    }
}
