/*
 * Represents a folder shortcut as a Link over a native folder-shortcut object. It can load one
 * from a path, or remove one by clearing the folder's custom settings and deleting its target.lnk.
 */
using ValviVan.Core.Utilities;
using ShellN;
using System;
using System.IO;

namespace ValviVan.Core.WindowsShell
{
    public class FolderShortcut : Link
    {
        public FolderShortcut(Object nativeObject = null) : base(nativeObject ?? new ShellUtilities.FolderShortcut())
        {
        }

        static public Int32 Remove(String path, Boolean throwOnError = true)
        {
            // A nonzero result from clearing the custom settings is returned at once, and
            // target.lnk is left in place.
            Int32 res = ShellFolderCustomSettings.Remove(path, throwOnError);
            if (res != 0)
            {
                return res;
            }

            IOUtilities.FileDelete(Path.Combine(path, "target.lnk"), true, false);

            return 0;
        }

        static public FolderShortcut Load(String path, Boolean throwOnError = true)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            ShellN.IPersistFile shellLink = (ShellN.IPersistFile)(Object)new ShellUtilities.FolderShortcut();
            // A nonzero result that does not throw yields null instead of a shortcut.
            var res = shellLink.Load(path, STGM.STGM_DIRECT).ThrowOnError(throwOnError);
            if (res != 0)
            {
                return null;
            }

            return new FolderShortcut((ShellN.IShellLinkW)shellLink);
        }
    }
}
