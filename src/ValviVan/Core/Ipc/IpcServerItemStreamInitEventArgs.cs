/*
 * Opens a stream on the item given by IdList. Beyond that it has only the inherited Cookie and the
 * base outputs such as HResult, which starts as E_NOTIMPL.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for a GetStream message.
    /// </summary>
    class IpcServerItemStreamInitEventArgs : IpcServerCookieEventArgs
    {
        internal IpcServerItemStreamInitEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList { get; internal set; }
    }
}
