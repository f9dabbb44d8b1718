using System.Collections.Generic;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// Inputs for naming a new item; the existing name lists let a name be chosen that does not
    /// clash with either files or folders.
    /// </summary>
    public class CreateNewItemOptions
    {
        /// <summary>
        /// Gets or sets the desired name, with the possibility of conflicting.
        /// </summary>
        public virtual string TargetPath { get; set; }

        /// <summary>
        /// Gets or sets the list of existing file names in the target directory.
        /// </summary>
        public virtual IEnumerable<string> ExistingFileNames { get; set; }

        /// <summary>
        /// Gets or sets the list of existing folder names in the target directory.
        /// </summary>
        public virtual IEnumerable<string> ExistingFolderNames { get; set; }
    }
}
