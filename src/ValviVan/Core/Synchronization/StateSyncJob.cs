using System;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Associates a set of individual <see cref="StateSyncChange"/> updates to be applied for a specific endpoint synchronizer.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A state update is a request to apply the changes to a <see cref="EndPointSynchronizer"/>, such as creating,
    /// deleting or moving folders and files; Or simply updating their attributes.
    /// </para>
    /// <para>
    /// State synchronizer updates are stored on a <see cref="SynchronizationStateProvider"/> until an
    /// <see cref="EndPointSynchronizer"/> reads and applies the individual <see cref="StateSyncChange"/>
    /// dispatched via this job.
    /// </para>
    /// </remarks>
    public sealed class StateSyncJob
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StateSyncJob"/> class.
        /// </summary>
        public StateSyncJob()
        {
            // Each job gets a new Guid when it is created. Setting Id afterwards replaces it.
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Gets or sets the unique identifier for this job.
        /// </summary>
        [Key]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="EndPointSynchronizer.Identifier"/> for all changes belonging to this job.
        /// </summary>
        [Required]
        public string? EventEndPointIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the time that the first <see cref="StateSyncChange"/> occurred.
        /// </summary>
        public DateTime FirstEventTime { get; set; }

        /// <summary>
        /// Gets or sets the time that the last <see cref="StateSyncChange"/> occurred.
        /// </summary>
        public DateTime LastEventTime { get; set; }

        /// <summary>
        /// Gets or sets the number of times that this job was re-scheduled due to an error.
        /// </summary>
        public int ErrorCount { get; set; }

        /// <summary>
        /// Gets or sets the last time that the job was rescheduled due to an error.
        /// </summary>
        public DateTime LastErrorTime { get; set; }

        /// <summary>
        /// Gets a string representation of this job.
        /// </summary>
        public string Trace() => Trace(false);

        /// <summary>
        /// Writes the job as "JobId=" followed by the Id as 32 hex digits with no dashes, for
        /// example "JobId=0f8fad5bd9cb469fa16570867728950e". Endpoint and event times are written
        /// only when they are set.
        /// </summary>
        internal string Trace(bool parens = true)
        {
            var result = new StringBuilder();
            if (parens)
            {
                result.Append('[');
            }
            result.Append("JobId=");
            result.Append(Id.ToString("N"));
            if (this.EventEndPointIdentifier != null)
            {
                result.Append(" TargetEndPoint='");
                result.Append(this.EventEndPointIdentifier);
                result.Append('\'');
            }
            if (this.FirstEventTime != DateTime.MinValue)
            {
                result.Append(" First=");
                // Times are converted to local time and written in the current culture's default
                // format.
                result.Append(this.FirstEventTime.ToLocalTime());
            }
            if (this.LastEventTime != DateTime.MinValue)
            {
                result.Append(" Last=");
                result.Append(this.LastEventTime.ToLocalTime());
            }
            if (parens)
            {
                result.Append(']');
            }
            return result.ToString();
        }

        /// <inheritdoc/>
        public override string ToString() => Id.ToString();
    }
}
