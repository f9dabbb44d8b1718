using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Represents a download request procedure update for a <see cref="StateSyncChange"/>.
    /// </summary>
    public sealed class StateSyncDownload
    {
        /// <summary>
        /// Gets or sets the corresponding <see cref="StateSyncChange.Id"/>.
        /// </summary>
        [Key]
        public long ChangeId { get; set; }

        /// <summary>
        /// Gets or sets the current status.
        /// </summary>
        public DownloadStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the file path to download.
        /// </summary>
        [Required]
        public string? FilePath { get; set; }

        /// <inheritdoc/>
        public override string ToString() => ChangeId + " " + Status + " " + FilePath;
    }
}
