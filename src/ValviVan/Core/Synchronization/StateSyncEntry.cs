using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Text;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Represents the information of a file or directory stored on a <see cref="EndPointSynchronizer"/> content file system.
    /// </summary>
    /// <remarks>
    /// A <see cref="SynchronizationStateProvider"/> is used to store the state of each <see cref="EndPointSynchronizer"/>, across 
    /// multiple synchronizer instances. This means that while a synchronizer is online, its associated <see cref="StateSyncEntry"/>-s are stored locally.
    /// When the synchronizer is not running, then the listing should represent the most updated state of the remote content file system.
    /// </remarks>
    public sealed class StateSyncEntry
    {
        /// <summary>
        /// The dictionary is parsed lazily from ExtendedData as "name=value" pairs separated by
        /// ";". It is parsed again only after ExtendedData is assigned.
        /// </summary>
        private Lazy<IDictionary<string, string?>?> _extendedDataDictionary;
        private string? _extendedData;

        /// <summary>
        /// The maximum <see cref="Name"/> length.
        /// </summary>
        public const int MaximumNameLength = 255; 

        /// <summary>
        /// Initializes a new instance of the <see cref="StateSyncEntry"/> class.
        /// </summary>
        public StateSyncEntry()
        {
            _extendedDataDictionary = new Lazy<IDictionary<string, string?>?>(GetDictionary, true);
        }

        /// <summary>
        /// Gets or sets the unique identifier for this entry.
        /// </summary>
        [Key]
        public string? Id { get; set; }

        /// <summary>
        /// Gets or sets the parent <see cref="Id"/> of this entry.
        /// </summary>
        [Required]
        public string? ParentId { get; set; }

        /// <summary>
        /// Gets or sets the local (name + extension) relative to the <see cref="ParentId"/>.
        /// </summary>
        [Required]
        public string? Name { get; set; }

        /// <summary>
        /// Gets or sets the time that the entry was last written to.
        /// </summary>
        public DateTimeOffset LastWriteTime { get; set; }

        /// <summary>
        /// Gets or sets the time that the entry was created.
        /// </summary>
        public DateTimeOffset CreationTime { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="SyncEntryAttributes"/> associated with the entry.
        /// </summary>
        public SyncEntryAttributes Attributes { get; set; }

        /// <summary>
        /// Gets or sets the size of content (file content, not directory listing) in bytes.
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Gets or sets free user data.
        /// </summary>
        public string? ExtendedData
        {
            get { return _extendedData; }
            set
            {
                if (value == _extendedData)
                {
                    return;
                }
                _extendedData = value;
                // The Lazy is replaced so the cached dictionary never disagrees with the new
                // string.
                _extendedDataDictionary = new Lazy<IDictionary<string, string?>?>(GetDictionary, true);
            }
        }

        /// <summary>
        /// This uses the null-forgiving operator, so it assumes Deserialize never returns null.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> ExtendedDataKeys => _extendedDataDictionary.Value!.Keys;

        /// <summary>
        /// Gets or sets an opaque version for the entry contents.
        /// </summary>
        public string? ContentVersion { get; set; }

        [NotMapped]
        public bool IsDirectory => Attributes.HasFlag(SyncEntryAttributes.Directory);

        [NotMapped]
        public bool IsHidden => Attributes.HasFlag(SyncEntryAttributes.Hidden);

        [NotMapped]
        public string? FileName
        {
            get
            {
                if (Name == null)
                {
                    return null;
                }
                // The escaped name is limited to 255 characters. Setting FileName stores the
                // unescaped name in Name.
                return MultiPointSynchronizer.EscapeNameToFileName(Name, MaximumNameLength, true);
            }
            set
            {
                Name = MultiPointSynchronizer.UnescapeFileNameToName(value, true);
            }
        }

        /// <summary>
        /// Gets the <see cref="ExtendedData"/> value matching the specified name.
        /// </summary>
        /// <param name="name">The name to match.</param>
        /// <param name="value">Contains the <see cref="ExtendedData"/> value. This parameter is passed uninitialized.</param>
        /// <returns>true if the <see cref="ExtendedData"/>> contains the specified name; otherwise, false.</returns>
        public bool TryGetExtendedDataValue(string name, out string? value)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            return _extendedDataDictionary.Value!.TryGetValue(name, out value);
        }

        /// <summary>
        /// Gets the <see cref="ExtendedData"/> value matching the specified name.
        /// </summary>
        /// <param name="name">The name to match.</param>
        /// <returns>The value or null.</returns>
        public string? GetNullifiedExtendedDataValue(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            _extendedDataDictionary.Value!.TryGetValue(name, out string? value);
            // Nullify returns the value, or null when the name is missing.
            return value.Nullify();
        }

        /// <summary>
        /// Gets the <see cref="ExtendedData"/> value matching the specified name.
        /// </summary>
        /// <typeparam name="T">The target type for conversion, if the value is a string.</typeparam>
        /// <param name="name">The name to match.</param>
        /// <param name="defaultValue">The value to return if the value could not be found or convered or is null or empty.</param>
        /// <returns>The value.</returns>
        public T? GetExtendedDataValue<T>(string name, T? defaultValue = default)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            if (!_extendedDataDictionary.Value!.TryGetValue(name, out string? value))
            {
                return defaultValue;
            }
            // A missing name returns defaultValue. A stored value goes through ChangeType with the
            // invariant culture, with defaultValue as the fallback.
            return value.ChangeType(defaultValue, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets an <see cref="ExtendedData"/> value matching the specified name.
        /// </summary>
        /// <param name="name">The name to match.</param>
        /// <param name="value">The value or null.</param>
        public void SetExtendedDataValue(string name, object? value)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            // The cached dictionary is changed in place and then written back to _extendedData
            // directly. This skips the ExtendedData setter, so the cache is not rebuilt.
            var dictionary = _extendedDataDictionary.Value;
            if (value == null)
            {
                dictionary![name] = null;
            }
            else if (value is string stringValue)
            {
                dictionary![name] = stringValue;
            }
            else
            {
                // Values that are not strings are formatted with the invariant culture, so they
                // read back the same way on any locale.
                dictionary![name] = String.Format(CultureInfo.InvariantCulture, "{0}", value);
            }
            _extendedData = DictionarySerializer<string?>.Serialize(dictionary, null, ';', '=');
        }

        private IDictionary<string, string?>? GetDictionary()
        {
            return DictionarySerializer<string?>.Deserialize(this._extendedData, null, ';', '=');
        }

        /// <summary>
        /// Gets a string representation of this entry.
        /// </summary>
        public string Trace() => Trace(false);

        internal string Trace(bool parens = true)
        {
            var result = new StringBuilder();
            if (parens)
            {
                result.Append('[');
            }
            result.Append("EntryId='");
            result.Append(Id);
            result.Append('\'');
            if (this.ParentId != null)
            {
                result.Append(" PId='");
                result.Append(this.ParentId);
                result.Append('\'');
            }
            if (this.Name != null)
            {
                result.Append(" Name='");
                result.Append(this.Name);
                result.Append('\'');
            }
            // FileName is shown only when escaping changed it from Name.
            if (this.FileName != null && this.FileName != this.Name)
            {
                result.Append(" FileName='");
                result.Append(this.FileName);
                result.Append('\'');
            }
            if (this.LastWriteTime != DateTimeOffset.MinValue)
            {
                result.Append(" LastWrite=");
                result.Append(this.LastWriteTime.ToLocalTime().ToString("O"));
            }
            if (this.CreationTime != DateTimeOffset.MinValue)
            {
                result.Append(" Creation=");
                result.Append(this.CreationTime.ToLocalTime().ToString("O"));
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
            if (this.ExtendedData != null)
            {
                result.Append(" EData='");
                result.Append(this.ExtendedData);
                result.Append('\'');
            }
            if (parens)
            {
                result.Append(']');
            }
            return result.ToString();
        }

        /// <inheritdoc/>
        public override string? ToString() => Name;
    }
}
