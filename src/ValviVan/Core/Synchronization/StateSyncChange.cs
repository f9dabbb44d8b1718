using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Represents a state sync file system change for an endpoint.
    /// </summary>
    public sealed class StateSyncChange
    {
        /// <summary>
        /// The segments are built lazily from FilePath and thread-safely. They are rebuilt only
        /// after FilePath changes.
        /// </summary>
        private Lazy<PathSegmentList?> _filePathSegments;
        private string? _filePath;

        /// <summary>
        /// Initializes a new instance of the <see cref="StateSyncChange"/> class.
        /// </summary>
        public StateSyncChange()
        {
            _filePathSegments = new Lazy<PathSegmentList?>(GetFilePathSegments, true);
            // This is local time, which is different from the DateTimeOffset fields below.
            EventTime = DateTime.Now;
        }

        /// <summary>
        /// Gets or sets the unique identifier for this change.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the end point identifier from where this change originated.
        /// </summary>
        [Required]
        public string? EventEndPointIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the corresponding <see cref="StateSyncEntry.Id"/> of the change.
        /// </summary>
        [Required]
        public string? EntryId { get; set; }

        /// <summary>
        /// Gets or sets the parent <see cref="StateSyncEntry.Id"/> of the change.
        /// </summary>
        [Required]
        public string? ParentEntryId { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="ChangeStatus"/> of the change.
        /// </summary>
        public ChangeStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the type of event executed on the source file.
        /// </summary>
        public SyncFileSystemEventType EventType { get; set; }

        /// <summary>
        /// Gets or sets the time that the <see cref="EventType"/> occurred. Defaults to the creation time of this instance.
        /// </summary>
        public DateTime EventTime { get; set; }

        /// <summary>
        /// Gets or sets the file path corresponding to the <see cref="StateSyncEntry.Id"/>.
        /// </summary>
        [Required]
        public string? FilePath
        {
            get { return _filePath; }
            set
            {
                // When the same path is set again, the cached segments are kept.
                if (value == _filePath)
                {
                    return;
                }
                _filePath = value;
                // The Lazy is replaced so stale segments are never returned for the new path.
                _filePathSegments = new Lazy<PathSegmentList?>(GetFilePathSegments, true);
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="StateSyncEntry.LastWriteTime"/>.
        /// </summary>
        public DateTimeOffset LastWriteTime { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="StateSyncEntry.CreationTime"/>.
        /// </summary>
        public DateTimeOffset CreationTime { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="SyncEntryAttributes"/> associated with the entry.
        /// </summary>
        public SyncEntryAttributes Attributes { get; set; }

        /// <summary>
        /// Gets or sets the content size of the file.
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Gets or sets an opaque version for the entry contents.
        /// </summary>
        public string? ContentVersion { get; set; }

        [NotMapped]
        public bool IsDirectory => Attributes.HasFlag(SyncEntryAttributes.Directory);

        [NotMapped]
        public bool IsHidden => Attributes.HasFlag(SyncEntryAttributes.Hidden);

        [NotMapped]
        public PathSegmentList? FilePathSegments => _filePathSegments.Value;

        /// <summary>
        /// Gets or sets the file path corresponding to the old <see cref="StateSyncEntry.Id"/> of a <see cref="StateSyncEntry"/> that was moved.
        /// </summary>
        public string? OldFilePath { get; set; }

        /// <summary>
        /// Gets a string representation of this change.
        /// </summary>
        public string Trace() => Trace(false);

        /// <summary>
        /// The public Trace() passes false, so brackets appear only on internal calls that use the
        /// default. Optional fields are left out when they are null, MinValue or zero, but Size is
        /// always written.
        /// </summary>
        internal string Trace(bool parens = true)
        {
            var result = new StringBuilder();
            if (parens)
            {
                result.Append('[');
            }
            result.Append("ChangeId='");
            result.Append(this.Id);
            result.Append("' Type=");
            result.Append(this.EventType);
            if (this.EntryId != null)
            {
                result.Append(" EntryId='");
                result.Append(this.EntryId);
                result.Append('\'');
            }
            if (this.EventEndPointIdentifier != null)
            {
                result.Append(" EventEndPoint='");
                result.Append(this.EventEndPointIdentifier);
                result.Append('\'');
            }
            // The time is written as round-trip "o", while LastWrite and Creation below use the
            // default format.
            if (this.EventTime != DateTime.MinValue)
            {
                result.Append(" Time=");
                result.Append(this.EventTime.ToLocalTime().ToString("o"));
            }
            if (this.FilePath != null)
            {
                result.Append(" Path='");
                result.Append(this.FilePath);
                result.Append('\'');
            }
            // The check compares the DateTime part, so the offset is ignored when testing for
            // MinValue.
            if (this.LastWriteTime.DateTime != DateTime.MinValue)
            {
                result.Append(" LastWrite=");
                result.Append(this.LastWriteTime.ToLocalTime());
            }
            if (this.CreationTime.DateTime != DateTime.MinValue)
            {
                result.Append(" Creation=");
                result.Append(this.CreationTime.ToLocalTime());
            }
            if (this.Attributes != 0)
            {
                result.Append(" Atts=");
                result.Append(this.Attributes);
            }
            result.Append(" Size=");
            result.Append(this.Size);
            if (this.ContentVersion != null)
            {
                result.Append(" Version='");
                result.Append(this.ContentVersion);
                result.Append('\'');
            }
            if (this.OldFilePath != null)
            {
                result.Append(" OldFilePath='");
                result.Append(this.OldFilePath);
                result.Append('\'');
            }
            if (parens)
            {
                result.Append(']');
            }
            return result.ToString();
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            if (OldFilePath == null)
            {
                return EventType + ": " + FilePath;
            }
            return EventType + ": " + OldFilePath + " => " + FilePath;
        }

        /// <summary>
        /// Returns null when there is no path. In that case FilePathSegments is null too.
        /// </summary>
        private PathSegmentList? GetFilePathSegments()
        {
            if (FilePath == null)
            {
                return null;
            }
            return new PathSegmentList(FilePath, null);
        }
    }
}
