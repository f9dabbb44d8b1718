using System;
using System.Runtime.InteropServices;

namespace ValviVan.Core.Utilities
{
    public static partial class ShellUtilities
    {
        /// <summary>
        /// A location to watch with <see cref="ChangeNotifyRegister"/>.
        /// </summary>
        public class ChangeNotifyEntry
        {
            public ShellItemIdList IdList { get; set; }

            /// <summary>
            /// Whether changes under the location are reported too.
            /// </summary>
            public bool IsRecursive { get; set; }
        }

        /// <summary>
        /// The shell's New menu (CLSID_NewMenu).
        /// </summary>
        [ComImport, Guid("D969A300-E7FF-11d0-A93B-00A0C90F2719")]
        internal class NewMenu
        {
        }

        /// <summary>
        /// The shell's folder shortcut object (CLSID_FolderShortcut).
        /// </summary>
        [ComImport, Guid("0AFACED1-E828-11D1-9187-B532F1E9575D")]
        internal class FolderShortcut
        {
        }

        /// <summary>
        /// The shell's item object (CLSID_ShellItem).
        /// </summary>
        [ComImport, Guid("9AC9FBE1-E0A2-4AD6-B4EE-E212013EA917")]
        internal class ShellItem
        {
        }
    }
}
