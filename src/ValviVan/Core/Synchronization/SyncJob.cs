using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Represents a job that will be processed by <see cref="EndPointSynchronizer.ProcessStartedJobs()"/>.
    /// </summary>
    public sealed class SyncJob
    {
        /// <summary>
        /// Constructs a new instance of <see cref="SyncJob"/>.
        /// </summary>
        /// <param name="endPointSynchronizer">The end point synchronizer.</param>
        /// <param name="jobState">The state of this job.</param>
        public SyncJob(EndPointSynchronizer endPointSynchronizer, StateSyncJob jobState)
        {
            if (endPointSynchronizer == null)
                throw new ArgumentNullException(nameof(endPointSynchronizer));

            if (jobState == null)
                throw new ArgumentNullException(nameof(jobState));

            State = jobState;
            EndPointSynchronizer = endPointSynchronizer;

            // Changes gets the changes IsContentChange rejects and ContentChanges gets the ones it
            // accepts. Both lists are exposed only after the merging below.
            var changes = new List<SyncJobChange>(); // out
            var contentChanges = new List<SyncJobChange>(); // out

            // Job changes with no stored change are dropped. Sorting by EventTime means "earlier"
            // in the merge rules below is earlier in time, so each event can cancel older queued
            // events for the same entry.
            foreach (var jobChange in StateProvider
                .EnumerateJobChanges(jobState.Id)
                .Select(c => new SyncJobChange(this, c))
                .Where(c => c.Change != null)
                .OrderBy(c => c.Change.EventTime))
            {
                // A change raised by this end point must never be applied back onto the same end
                // point.
                if (jobChange.Change.EventEndPointIdentifier == EndPointSynchronizer.Identifier)
                    throw new SynchronizationException("SYN0011: Job Change " + jobChange.Trace(true) + " EventEndPointIdentifier cannot be the same as job EndPointIdentifier.");

                // Only Started changes are expected here. A New one means the state provider broke
                // its contract.
                if (jobChange.Change.Status == ChangeStatus.New)
                    throw new SynchronizationException("SYN0003: Implementation of ISyncStateProvider returns New changes when requesting Started ones.");

                switch (jobChange.Change.EventType)
                {
                    // A deletion discards every earlier change of the entry, whatever its type.
                    // The Deleted change itself is still kept.
                    case SyncFileSystemEventType.Deleted:
                        RemoveById(jobChange.Change.EntryId);
                        break;
                    // Only the latest Changed event per entry survives.
                    case SyncFileSystemEventType.Changed:
                        RemoveById(jobChange.Change.EntryId, SyncFileSystemEventType.Changed);
                        break;
                    case SyncFileSystemEventType.ContentChanged:
                        // Example: Created then ContentChanged on the same entry collapse into a
                        // single change typed Created.
                        RemoveById(jobChange.Change.EntryId, SyncFileSystemEventType.ContentChanged);

                        // See if removed a Created event on same entry just before
                        var isFollowCreated = false;
                        foreach (var removedChange in contentChanges.ToArray())
                            if (removedChange.Change.EntryId == jobChange.Change.EntryId && removedChange.Change.EventType == SyncFileSystemEventType.Created)
                            {
                                isFollowCreated = true;
                                contentChanges.Remove(removedChange);
                            }

                        if (isFollowCreated)
                        {
                            EndPointSynchronizer.Log(TraceLevel.Verbose, "Change " + jobChange.Trace() + " type has been changed from ContentChanged to Created.");
                            // The type is rewritten on the shared state object, not just in this
                            // job's lists.
                            jobChange.Change.EventType = SyncFileSystemEventType.Created;
                        }
                        break;
                    case SyncFileSystemEventType.Created:
                        // A later creation supersedes earlier Created and ContentChanged events of
                        // the same entry.
                        RemoveById(jobChange.Change.EntryId, SyncFileSystemEventType.Created);
                        RemoveById(jobChange.Change.EntryId, SyncFileSystemEventType.ContentChanged);
                        break;
                    case SyncFileSystemEventType.Moved:
                        // Only the latest move per entry is kept.
                        RemoveById(jobChange.Change.EntryId, SyncFileSystemEventType.Moved);
                        break;
                }

                // The type is read here after it may have been rewritten to Created above.
                if (EndPointSynchronizer.IsContentChange(jobChange.Change))
                    contentChanges.Add(jobChange);
                else
                    changes.Add(jobChange);

                void RemoveById(string id, SyncFileSystemEventType? typeFilter = null)
                {
                    // ToArray takes a snapshot, so removing items inside the loop cannot
                    // invalidate the enumerator.
                    foreach (var removedChange in changes.ToArray())
                        if (!typeFilter.HasValue || removedChange.Change.EventType == typeFilter.Value)
                            if (removedChange.Change.EntryId == id)
                                changes.Remove(removedChange);

                    foreach (var removedChange in contentChanges.ToArray())
                        if (!typeFilter.HasValue || removedChange.Change.EventType == typeFilter.Value)
                            if (removedChange.Change.EntryId == id)
                                contentChanges.Remove(removedChange);
                }
            }

            Changes = changes;
            ContentChanges = contentChanges;
        }

        /// <summary>
        /// Gets the job identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public Guid Id => State.Id;

        /// <summary>
        /// Gets the job state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public StateSyncJob State { get; }

        /// <summary>
        /// Gets the file system content moving state of this job.
        /// </summary>
        /// <value>
        /// A <see cref="SyncJobMovingState"/> value.
        /// </value>
        public SyncJobMovingState MovingState => EndPointSynchronizer.MultiPointSynchronizer.ContentMover.GetJobState(this);

        /// <summary>
        /// Gets the end point this job will be applied on.
        /// </summary>
        /// <value>
        /// The <see cref="EndPointSynchronizer"/> instance this job will be applied on.
        /// </value>
        public EndPointSynchronizer EndPointSynchronizer { get; }

        /// <summary>
        /// Gets the state provider.
        /// </summary>
        /// <value>
        /// An instance of <see cref="ISyncStateProvider"/>.
        /// </value>
        public ISyncStateProvider StateProvider => EndPointSynchronizer.StateProvider;

        /// <summary>
        /// Gets the list of changes to apply on the end point.
        /// </summary>
        /// <value>
        /// The changes.
        /// </value>
        public IReadOnlyList<SyncJobChange> Changes { get; }

        /// <summary>
        /// Gets the list of content changes to apply on the end point.
        /// </summary>
        /// <value>
        /// The content changes.
        /// </value>
        public IReadOnlyList<SyncJobChange> ContentChanges { get; }

        internal string FsName => EndPointSynchronizer.FileSystem.GetType().Name + "(" + EndPointSynchronizer.Identifier + ")";
        internal string FsFullName => EndPointSynchronizer.FileSystem.GetType().FullName + "(" + EndPointSynchronizer.Identifier + ")";
        internal int AllChangesCount => Changes.Count + ContentChanges.Count;
        internal IEnumerable<SyncJobChange> AllChanges => Changes.Concat(ContentChanges);

        /// <summary>
        /// Traces the state of this instance for debugging purpose.
        /// </summary>
        /// <returns>
        /// A <see cref="string" />.
        /// </returns>
        public string Trace() => Trace(false);

        internal string Trace(bool parens = true)
        {
            var result = new StringBuilder();

            if (parens)
                result.Append('[');

            result.Append(State.Trace(false));

            if (Changes.Count > 0)
            {
                result.Append(" Changes=");
                result.Append(Changes.Count);
            }

            if (ContentChanges.Count > 0)
            {
                result.Append(" ContentChanges=");
                result.Append(ContentChanges.Count);
            }

            if (parens)
                result.Append(']');

            return result.ToString();
        }

        /// <summary>
        /// Returns a <see cref="string" /> that represents the current object.
        /// </summary>
        /// <returns>
        /// A <see cref="string" /> that represents this instance.
        /// </returns>
        public override string ToString() => Id.ToString();
    }
}
