using System;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Represents a combination of a <see cref="StateSyncEntry"/> and the <see cref="EndPointSynchronizer"/> where it came from.
    /// </summary>
    public sealed class StateEntry
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StateEntry"/> class.
        /// </summary>
        /// <param name="synchronizer">The synchronizer owning the entry.</param>
        /// <param name="entry">The <see cref="StateSyncEntry"/> to use.</param>
        /// <param name="relativeFilePath">The entry file path relative to the synchronizer.</param>
        public StateEntry(EndPointSynchronizer synchronizer, StateSyncEntry entry, string? relativeFilePath)
        {
            // Both the synchronizer and the entry are required. The relative path may be null, in
            // which case ToString starts with ": ".
            if (synchronizer == null)
            {
                throw new ArgumentNullException(nameof(synchronizer));
            }
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }
            Synchronizer = synchronizer;
            Entry = entry;
            RelativeFilePath = relativeFilePath;
        }

        /// <summary>
        /// Gets the synchronizer or source.
        /// </summary>
        public EndPointSynchronizer Synchronizer { get; }

        /// <summary>
        /// Gets the provided entry state.
        /// </summary>
        public StateSyncEntry Entry { get; }

        /// <summary>
        /// Gets the entry file path relative to the <see cref="Synchronizer"/> owning the provided <see cref="Entry"/>.
        /// </summary>
        public string? RelativeFilePath { get; }

        /// <inheritdoc/>
        public override string ToString() => RelativeFilePath + ": " + Entry?.ToString();
    }
}
