/*
 * Event data for the outcome of a shell file transfer. On top of the base transfer fields it
 * stores the operation's HRESULT and the shell item the transfer produced. From that item it
 * derives an ID list and a desktop-absolute parsing path on demand.
 */
using System.IO;
using static ValviVan.Core.Utilities.ShellUtilities;

namespace ValviVan.Core.Utilities
{
    public class PostFileTransferEventArgs : FileTransferEventArgs
    {
        private IShellItem _new;

        /// <summary>
        /// The shorter constructors pass null for the new name and, in this one, the destination
        /// folder.
        /// </summary>
        internal PostFileTransferEventArgs(WindowsShell.TRANSFER_SOURCE_FLAGS flags, IShellItem item, int hr, IShellItem newItem)
            : this(flags, item, null, null, hr, newItem)
        {
        }

        internal PostFileTransferEventArgs(WindowsShell.TRANSFER_SOURCE_FLAGS flags, IShellItem item, string newName, int hr, IShellItem newItem)
            : this(flags, item, newName, null, hr, newItem)
        {
        }

        internal PostFileTransferEventArgs(WindowsShell.TRANSFER_SOURCE_FLAGS flags, IShellItem item, string newName, IShellItem folder, int hr, IShellItem newItem)
            : base(flags, item, newName, folder)
        {
            _new = newItem;
            HResult = hr;
        }

        public object New => _new;

        public FileAttributes FileAttributes { get; internal set; }

        /// <summary>
        /// Both derived values are null when no resulting item was supplied. Otherwise they are
        /// recomputed from it on every read.
        /// </summary>
        public ShellItemIdList NewIdList
        {
            get
            {
                if (_new == null)
                {
                    return null;
                }

                return ShellUtilities.GetIdList(_new);
            }
        }
        
        public string NewPath
        {
            get
            {
                if (_new == null)
                {
                    return null;
                }

                return ShellUtilities.GetDisplayName(_new, WindowsShell.SIGDN.SIGDN_DESKTOPABSOLUTEPARSING);
            }
        }
    }
}
