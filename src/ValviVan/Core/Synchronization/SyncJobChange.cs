using System;
using System.Text;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Represents a job change to apply on an <see cref="EndPointSynchronizer"/>.
    /// </summary>
    public sealed class SyncJobChange
    {
        /// <summary>
        /// Constructs a new instance of <see cref="SyncJobChange"/>.
        /// </summary>
        /// <param name="job">The job instance.</param>
        /// <param name="stateJobChange">The job change state.</param>
        public SyncJobChange(SyncJob job, StateSyncJobChange stateJobChange)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));
            if (stateJobChange == null)
                throw new ArgumentNullException(nameof(stateJobChange));

            Job = job;
            State = stateJobChange;

            // Change is null when the provider has no change for this id. SyncJob drops such job
            // changes.
            Change = Job.StateProvider.GetChange(stateJobChange.ChangeId);
            // SourceSynchronizer is the end point that raised the change. It stays null whenever
            // Change is null.
            if (Change != null)
                SourceSynchronizer = Job.EndPointSynchronizer.MultiPointSynchronizer.GetEndPoint(Change.EventEndPointIdentifier);
        }

        /// <summary>
        /// Gets the job instance.
        /// </summary>
        /// <value>
        /// The job.
        /// </value>
        public SyncJob Job { get; }

        /// <summary>
        /// Gets the job change state.
        /// </summary>
        /// <value>
        /// The job change state.
        /// </value>
        public StateSyncJobChange State { get; }

        /// <summary>
        /// Gets the change state.
        /// </summary>
        /// <value>
        /// The change state.
        /// </value>
        public StateSyncChange Change { get; }

        /// <summary>
        /// Gets the source end point synchronizer.
        /// </summary>
        /// <value>
        /// The source end point synchronizer.
        /// </value>
        public EndPointSynchronizer SourceSynchronizer { get; }

        /// <summary>
        /// Gets the destination end point synchronizer.
        /// </summary>
        /// <value>
        /// The destination end point synchronizer.
        /// </value>
        public EndPointSynchronizer DestinationSynchronizer => Job.EndPointSynchronizer;

        /// <summary>
        /// Traces the state of this instance for debugging purpose.
        /// </summary>
        /// <returns>
        /// A <see cref="string" />.
        /// </returns>
        public string Trace() => Trace(false);

        /// <summary>
        /// Change may be null, so it is appended only when present. Status comes from the job
        /// change state and is always written.
        /// </summary>
        internal string Trace(bool parens = true)
        {
            var result = new StringBuilder();
            if (parens)
                result.Append('[');
            if (Job?.State != null)
                result.Append(Job.State.Trace(false));

            if (Change != null)
            {
                result.Append(' ');
                result.Append(Change.Trace(false));
            }

            result.Append(" Status=");
            result.Append(State.Status);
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
        public override string ToString() => State.ToString();
    }
}
