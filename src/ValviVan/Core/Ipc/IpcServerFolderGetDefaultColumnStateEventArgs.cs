/*
 * Asks for a column's default state. The folder's IdList and a ColumnIndex are set within the
 * assembly, a handler answers with SHCOLSTATE flags in State, and HResult starts as E_NOTIMPL.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for a GetDefaultColumnState message.
    /// </summary>
    class IpcServerFolderGetDefaultColumnStateEventArgs : IpcServerEventArgs
    {
        internal IpcServerFolderGetDefaultColumnStateEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList { get; internal set; }
        public int ColumnIndex { get; internal set; }
        public ValviVan.Core.WindowsShell.SHCOLSTATE State { get; set; }
    }
}
