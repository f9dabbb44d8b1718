using System;
using System.Collections.Generic;
using System.Linq;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Provides an expirable file system event filter.
    /// </summary>
    public class LocalFileSystemEventFilter
    {
        /// <summary>
        /// A set, so adding an equal definition twice keeps only one. Equality is whatever
        /// LocalFileSystemEventFilterDef defines.
        /// </summary>
        private readonly HashSet<LocalFileSystemEventFilterDef> _defs = new HashSet<LocalFileSystemEventFilterDef>();

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="maximumDuration">The maximum duration of the filter.</param>
        public LocalFileSystemEventFilter(TimeSpan maximumDuration)
        {
            // Local time is used both here and in LeftDuration. A clock change while the filter is
            // alive shortens or lengthens its life.
            CreationTime = DateTime.Now;
            MaximumDuration = maximumDuration;
        }

        /// <summary>
        /// Gets the creation time of the event filter.
        /// </summary>
        public DateTime CreationTime
        {
            get;
        }

        /// <summary>
        /// Gets the maximum duration of the filter.
        /// </summary>
        public TimeSpan MaximumDuration
        {
            get;
        }

        /// <summary>
        /// Gets whether the filter is expired.
        /// </summary>
        public Boolean IsExpired
        {
            get
            {
                // A zero or negative MaximumDuration makes the filter expired from the moment it
                // is created.
                return LeftDuration.TotalMilliseconds <= 0;
            }
        }

        internal Boolean HasReachedMaximum
        {
            get
            {
                // All() is true on an empty set, so a filter with no definitions counts as having
                // reached its maximum.
                return Defs.All(d => d.HasReachedMaximum);
            }
        }

        /// <summary>
        /// Gets the left duration.
        /// </summary>
        public TimeSpan LeftDuration
        {
            get
            {
                // For example, a 2000 ms filter read 500 ms after creation has 1500 ms left.
                TimeSpan time = (MaximumDuration - (DateTime.Now - CreationTime));
                if (time.TotalMilliseconds <= 0)
                {
                    // Clamped so callers never see a negative duration once the filter has run
                    // out.
                    time = TimeSpan.Zero;
                }
                return time;
            }
        }

        /// <summary>
        /// Gets the set of matching event definitions.
        /// </summary>
        public virtual ISet<LocalFileSystemEventFilterDef> Defs
        {
            get
            {
                return _defs;
            }
        }

        /// <summary>
        /// Gets whether the specified event matches the filter.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="e"/> is <c>null</c>.</exception>
        public virtual Boolean Matches(LocalFileSystemWatcherEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }
            // Expiry is not checked here. An expired filter still matches until the caller drops
            // it. With no definitions, nothing matches.
            return Defs.Any(d => d.Matches(e));
        }
    }
}
