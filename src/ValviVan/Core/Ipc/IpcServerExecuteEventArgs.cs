/*
 * Carries a raw byte exchange. Input holds the request bytes and is set only within the assembly,
 * a handler assigns Output, and HResult keeps E_NOTIMPL unless the handler changes it.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for an IPC execute message.
    /// </summary>
    class IpcServerExecuteEventArgs : IpcServerEventArgs
    {
        internal IpcServerExecuteEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public byte[] Input { get; internal set; }
        public byte[] Output { get; set; }
    }
}
