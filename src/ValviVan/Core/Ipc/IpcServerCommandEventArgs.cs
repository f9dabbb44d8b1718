/*
 * Carries one command request aimed at a shell item. IdList and Command are set within the
 * assembly, while Value has a public setter so a handler can hand a number back; HResult starts as
 * E_NOTIMPL.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for an IcpServerCommand.
    /// </summary>
    class IpcServerCommandEventArgs : IpcServerCookieEventArgs
    {
        internal IpcServerCommandEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public ShellItemIdList IdList { get; internal set; }
        public IcpServerCommand Command { get; internal set; }
        public long Value { get; set; }
    }
}
