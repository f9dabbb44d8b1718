using System;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Holds the shell items as private fields and exposes them only as object. The Path and IdList
    /// properties resolve them on each access.
    /// </summary>
    public abstract class FileTransferEventArgs : EventArgs
    {
        private readonly ShellUtilities.IShellItem _item;
        private readonly ShellUtilities.IShellItem _folder;

        internal FileTransferEventArgs(TRANSFER_SOURCE_FLAGS flags, ShellUtilities.IShellItem item, string newName, ShellUtilities.IShellItem folder)
        {
            _item = item;
            _folder = folder;

            this.Flags = flags;
            this.NewName = newName;
        }

        /// <summary>
        /// Gets the fully qualified object of the directory or file that participated in the file transfer.
        /// </summary>
        public object Item => _item;

        /// <summary>
        /// Gets the folder where the file transfer has taken place.
        /// </summary>
        public object Folder => _folder;
        /// <summary>
        /// Gets the fully qualified name of the new file transfer destination or <see langword="null"/> if not applicable to the event.
        /// </summary>
        public string NewName { get; }

        /// <summary>
        /// Gets the <see cref="TRANSFER_SOURCE_FLAGS"/> of the transfer operation.
        /// </summary>
        public TRANSFER_SOURCE_FLAGS Flags { get; }
        /// <summary>
        /// Each of these returns null when the matching shell item was not supplied, instead of
        /// calling into ShellUtilities.
        /// </summary>
        public ShellItemIdList FolderIdList => (_folder != null) ? ShellUtilities.GetIdList(_folder) : null;
        public string FolderPath => (_folder != null) ? ShellUtilities.GetDisplayName(_folder, SIGDN.SIGDN_DESKTOPABSOLUTEPARSING) : null;
        public ShellItemIdList ItemIdList => (_item != null) ? ShellUtilities.GetIdList(_item) : null;
        public string ItemPath => (_item != null) ? ShellUtilities.GetDisplayName(_item, SIGDN.SIGDN_DESKTOPABSOLUTEPARSING) : null;

        /// <summary>
        /// Gets the HRESULT return value of the preceding action.
        /// </summary>
        public int HResult { get; set; }
    }
}
