/*
 * Carries a request to compare two items, IdList1 and IdList2, under SHCIDS options. It has no
 * result property, so a handler can report an outcome only through the inherited HResult, which
 * starts as E_NOTIMPL.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for a Compare message.
    /// </summary>
    class IpcServerItemCompareEventArgs : IpcServerEventArgs
    {
        internal IpcServerItemCompareEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList1 { get; internal set; }
        public ShellItemIdList IdList2 { get; internal set; }
        public ValviVan.Core.WindowsShell.SHCIDS Options { get; internal set; }
    }
}
