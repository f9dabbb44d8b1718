using System;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    /// <summary>
    /// Represents an image.
    /// </summary>
    /// <seealso cref="object" />
    public class ShellThumbnailAsImage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ShellThumbnailAsImage"/> class.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <exception cref="System.ArgumentNullException">location</exception>
        public ShellThumbnailAsImage(string location)
        {
            // Location can never be null after construction, and it has no setter, so it stays the
            // value given here.
            if (location == null)
            {
                throw new ArgumentNullException(nameof(location));
            }
            Location = location;
        }

        /// <summary>
        /// Gets the location.
        /// </summary>
        /// <value>The location.</value>
        public virtual string Location { get; }

        /// <summary>
        /// Gets or sets the options.
        /// </summary>
        /// <value>The options.</value>
        public virtual IEIFLAG Options { get; set; }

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
