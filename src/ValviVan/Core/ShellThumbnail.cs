using System;
using System.Diagnostics;
using System.IO;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    /// <summary>
    /// Specifies a thumbnail. It can be an image or an icon.
    /// </summary>
    /// <seealso cref="object" />
    public class ShellThumbnail
    {
        /// <summary>
        /// A default thumb pointing to standard folder icon.
        /// </summary>
        public static readonly ShellThumbnail Folder = new ShellThumbnail {IconLocation = "shell32.dll", IconIndex = 4};

        /// <summary>
        /// Initializes a new instance of the <see cref="ShellThumbnail"/> class.
        /// </summary>
        public ShellThumbnail()
        {
            // Every other constructor chains here, so UseImageAsIcon starts out true for them all.
            UseImageAsIcon = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShellThumbnail"/> class.
        /// </summary>
        /// <param name="imageLocation">The image location.</param>
        /// <exception cref="System.ArgumentNullException">imageLocation</exception>
        public ShellThumbnail(string imageLocation) : this()
        {
            if (imageLocation == null)
            {
                throw new ArgumentNullException(nameof(imageLocation));
            }
            ImageLocation = NormalizePath(imageLocation);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShellThumbnail" /> class.
        /// </summary>
        /// <param name="imageLocation">Full path to the thumbnail image.</param>
        /// <param name="iconLocation">Full path to the DLL or executable file that contains the icon. </param>
        /// <param name="iconIndex">Index of the icon within the DLL or executable file.</param>
        /// <exception cref="System.ArgumentNullException">imageLocation</exception>
        /// <exception cref="System.ArgumentNullException">iconLocation</exception>
        public ShellThumbnail(string imageLocation, string iconLocation, int iconIndex) : this(iconLocation, iconIndex)
        {
            // The chained constructor runs first, so a null iconLocation throws before
            // imageLocation is checked.
            if (imageLocation == null)
            {
                throw new ArgumentNullException(nameof(imageLocation));
            }
            ImageLocation = NormalizePath(imageLocation);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShellThumbnail" /> class.
        /// </summary>
        /// <param name="iconLocation">Full path to the DLL or executable file that contains the icon. </param>
        /// <param name="iconIndex">Index of the icon within the DLL or executable file.</param>
        /// <exception cref="System.ArgumentNullException">iconLocation</exception>
        public ShellThumbnail(string iconLocation, int iconIndex) : this()
        {
            if (iconLocation == null)
            {
                throw new ArgumentNullException(nameof(iconLocation));
            }
            IconLocation = NormalizePath(iconLocation);
            IconIndex = iconIndex;
        }

        /// <summary>
        /// Makes a relative path absolute against the directory of the process's main module, e.g.
        /// "icons\a.ico" with "C:\App\app.exe" gives "C:\App\icons\a.ico".
        /// </summary>
        private static string NormalizePath(string path)
        {
            // Null, empty and blank paths are returned as they are.
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }
            if (Path.IsPathRooted(path))
            {
                return path;
            }
            // A path containing '%' is returned as is and never joined to the process directory.
            if (path.IndexOf("%") >= 0)
            {
                return path;
            }
            // This applies only to the constructors; setting the properties directly, as Folder
            // does with "shell32.dll", keeps the path as given.
            var baseDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            return Path.Combine(baseDir, path);
        }

        /// <summary>
        /// Gets or sets the location (full path) of the file containing the thumbnail (DLL or other executable types).
        /// </summary>
        /// <value>The location.</value>
        public virtual string ImageLocation { get; set; }

        /// <summary>
        /// Gets or sets the IE image options.
        /// </summary>
        /// <value>The IE image options.</value>
        public virtual IEIFLAG ImageOptions { get; set; }

        /// <summary>
        /// Gets or sets the fall-back image location that is used when ImageLocationPath
        /// is not set, or the thumbnail could not be extracted from it.
        /// </summary>
        /// <value>The icon location.</value>
        public virtual string IconLocation { get; set; }

        /// <summary>
        /// Gets or sets the zero-based index of the icon within the DLL or application
        /// specified by the IconLocationPath property.
        /// </summary>
        /// <value>The icon index.</value>
        public virtual int IconIndex { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the image should be used as an icon in case none are found.
        /// </summary>
        /// <value><c>true</c> if [use image as icon]; otherwise, <c>false</c>.</value>
        public virtual bool UseImageAsIcon { get; set; }

        /// <summary>
        /// Gets or sets the options passed to the icon.
        /// </summary>
        /// <value>The icon options.</value>
        public virtual GILOUT IconOptions { get; set; }

        /// <summary>
        /// Gets the thumb icon from this instance.
        /// </summary>
        /// <param name="inOptions">The in options.</param>
        /// <returns>ShellThumbnailAsIcon.</returns>
        public virtual ShellThumbnailAsIcon GetAsIcon(GILIN inOptions)
        {
            // Without an icon location there is no icon; callers must handle null.
            if (IconLocation == null)
            {
                return null;
            }
            return new ShellThumbnailAsIcon(IconLocation) {Index = this.IconIndex, Options = IconOptions};
        }

        /// <summary>
        /// Builds an icon from the image file; the result carries neither IconIndex nor
        /// IconOptions.
        /// </summary>
        public virtual ShellThumbnailAsIcon GetImageAsIcon(GILIN inOptions)
        {
            // Returns null when the image must not be used as an icon.
            if (!UseImageAsIcon)
            {
                return null;
            }

            // Requests a 32 by 32 image; an override of GetAsImage may return null, which gives no
            // icon.
            var image = GetAsImage(32, 32);
            if (image == null)
            {
                return null;
            }
            var icon = new ShellThumbnailAsIcon(image.Location);
            return icon;
        }

        /// <summary>
        /// Gets the thumb image from this instance.
        /// </summary>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <returns>ShellThumbnailAsImage.</returns>
        public virtual ShellThumbnailAsImage GetAsImage(int width, int height)
        {
            // Without an image location there is no image; callers must handle null.
            if (ImageLocation == null)
            {
                return null;
            }

            // Each call returns a new object that copies the current ImageOptions.
            return new ShellThumbnailAsImage(ImageLocation){Options = ImageOptions};
        }
    }
}
