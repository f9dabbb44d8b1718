/*
 * Asks to move a stream position by Offset from Origin. A handler reports the resulting position
 * in NewPosition, which stays null until it is set, so null is distinct from position 0.
 */
namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Contains event arguments for an IPC seek stream message.
    /// </summary>
    class IpcServerItemStreamSeekEventArgs : IpcServerCookieEventArgs
    {
        internal IpcServerItemStreamSeekEventArgs(long contextCookie, nint handle, System.Guid interfaceId, System.Guid objectId, int clientProcessId, string clientPrincipalName) :
            base(contextCookie, handle, interfaceId, objectId, clientProcessId, clientPrincipalName)
        { }

        public long Offset { get; internal set; }
        public System.IO.SeekOrigin Origin { get; internal set; }

        public long? NewPosition { get; set; }
    }
}
