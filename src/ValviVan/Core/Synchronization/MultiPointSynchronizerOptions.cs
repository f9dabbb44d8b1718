using ValviVan.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Every member is virtual so a subclass can override defaults or compute values instead of
    /// storing them.
    /// </summary>
    public class MultiPointSynchronizerOptions
    {
        /// <summary>
        /// Only the non-default values are set here; the rest keep the language defaults (null,
        /// false, 0, TraceLevel.Off), matching the summaries.
        /// </summary>
        public MultiPointSynchronizerOptions()
        {
            // Keys are compared ignoring case, so "Path" and "path" name the same property; adding
            // both with Add throws a duplicate-key error.
            StateProviderProperties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Timeouts are plain integers with no unit stated in the type; callers must agree on
            // the unit.
            CompletionOnDisposeWaitTimeout = 10000;
            EventsGroupingTimeout = 5000;
            IdleTasksTimeout = 1000;
            ChecksEntryIdsUnicity = true;
            ResolveLockingProcesses = true;
            // Ten errors per job is the default limit; zero or negative values are not rejected
            // here.
            JobMaximumErrorCount = 10;
        }

        /// <summary>
        /// Default = null
        /// </summary>
        public virtual ILogger Logger { get; set; }

        /// <summary>
        /// Default = null
        /// </summary>
        public virtual String ContentDownloaderPath { get; set; }

        /// <summary>
        /// Default = null (no temporary extension)
        /// </summary>
        public virtual String TemporaryEntryExtension { get; set; }

        /// <summary>
        /// Default = 10000
        /// </summary>
        public virtual Int32 CompletionOnDisposeWaitTimeout { get; set; }

        /// <summary>
        /// Default = 5000
        /// </summary>
        public virtual Int32 EventsGroupingTimeout { get; set; }

        /// <summary>
        /// Default = 1000
        /// </summary>
        public virtual Int32 IdleTasksTimeout { get; set; }

        /// <summary>
        /// Default = 10
        /// </summary>
        public virtual Int32 JobMaximumErrorCount { get; set; }

        /// <summary>
        /// Default = false
        /// </summary>
        public virtual Boolean BackupState { get; set; }

        /// <summary>
        /// Default = false
        /// </summary>
        public virtual Boolean IsStateReadOnly { get; set; }

        /// <summary>
        /// Default = TraceLevel.Off
        /// </summary>
        public virtual TraceLevel StateProviderTraceLevel { get; set; }

        /// <summary>
        /// Default = empty
        /// </summary>
        public virtual IDictionary<String, Object> StateProviderProperties { get; }

        /// <summary>
        /// Default = true
        /// </summary>
        public virtual Boolean ChecksEntryIdsUnicity { get; set; }
        
        /// <summary>
        /// Default = false
        /// </summary>
        public virtual Boolean StartRunJobsInSameThread { get; set; }

        /// <summary>
        /// Default = true
        /// </summary>
        public virtual Boolean ResolveLockingProcesses { get; set; }

        /// <summary>
        /// Defaults = false
        /// </summary>
        public virtual Boolean RunJobsInParallel { get; set; }

        /// <summary>
        /// Defaults = 0
        /// </summary>
        public virtual Int32 MaximumNumberOfJobsInParallel { get; set; }
    }
}
