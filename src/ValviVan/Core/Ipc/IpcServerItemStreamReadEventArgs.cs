/*
 * Asks for up to RequestedCount bytes from a stream. A handler puts the data in Output and the
 * number of valid bytes in ReadCount, which is set separately from Output's length.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for an IPC stream read message.
    /// </summary>
    class IpcServerItemStreamReadEventArgs : IpcServerCookieEventArgs
    {
        internal IpcServerItemStreamReadEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public int RequestedCount { get; internal set; }
        public byte[] Output { get; set; }
        public int ReadCount { get; set; }
    }
}
