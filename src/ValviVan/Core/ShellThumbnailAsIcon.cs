using System;

namespace ValviVan.Core
{
    /// <summary>
    /// Represents an icon.
    /// </summary>
    public class ShellThumbnailAsIcon : IconLocation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ShellThumbnailAsIcon"/> class.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <exception cref="System.ArgumentNullException">location</exception>
        public ShellThumbnailAsIcon(string location)
        {
            // A null location is rejected here, before it is stored in the base class.
            if (location == null)
            {
                throw new ArgumentNullException(nameof(location));
            }
            Location = location;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            // Returns the location so the instance shows as its file path.
            return Location;
        }
    }
}
