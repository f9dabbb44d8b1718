/*
 * Event data for a shell file transfer that carries only the base fields: flags, source item, an
 * optional new name and an optional destination folder, with null passed for whichever is omitted.
 */
using ValviVan.Core.WindowsShell;
using static ValviVan.Core.Utilities.ShellUtilities;

namespace ValviVan.Core.Utilities
{
    public class PreFileTransferEventArgs : FileTransferEventArgs
    {
        internal PreFileTransferEventArgs(WindowsShell.TRANSFER_SOURCE_FLAGS flags, IShellItem item)
            : this(flags, item, null, null)
        {
        }

        internal PreFileTransferEventArgs(WindowsShell.TRANSFER_SOURCE_FLAGS flags, IShellItem item, string newName)
            : this(flags, item, newName, null)
        {
        }
        internal PreFileTransferEventArgs(WindowsShell.TRANSFER_SOURCE_FLAGS flags, IShellItem item, string newName, IShellItem folder)
            : base(flags, item, newName, folder)
        {
        }
    }
}
