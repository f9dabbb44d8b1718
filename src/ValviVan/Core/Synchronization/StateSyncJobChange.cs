using System;
using System.ComponentModel.DataAnnotations;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Represents a <see cref="StateSyncChange"/> that belongs to a <see cref="StateSyncJob"/>.
    /// </summary>
    public sealed class StateSyncJobChange
    {
        /// <summary>
        /// Gets or sets the corresponding <see cref="StateSyncJob.Id"/>.
        /// </summary>
        [Key]
        public Guid JobId { get; set; }

        /// <summary>
        /// Gets or sets the corresponding <see cref="StateSyncChange.Id"/>.
        /// </summary>
        [Key]
        public long ChangeId { get; set; }

        /// <summary>
        /// Gets or sets the current status.
        /// </summary>
        public SyncJobChangeStatus Status { get; set; }

        /// <inheritdoc/>
        public override string ToString() => Status + " " + JobId.ToString("N") + " " + ChangeId.ToString();
    }
}
